/*
 * Pairs a header name with a numeric filter, starting as null and zero.
 */
namespace PowerPredictLib.Train
{
	public class HeaderFilterParameter
	{
		public string Header { get; set; }
		public double Filter { get; set; }

		public HeaderFilterParameter()
		{
			this.Header = null;
			this.Filter = 0;
		}
	}
}
