/*
 * Holds a candidate key with its V and Q, two proceeded keys with theirs, and the Lambda, Gamma1
 * and Gamma2 values; all start null or zero.
 */
namespace PowerPredictLib.Train
{
	public class NextActionInformation
	{
		public string candidatedKey { get; set; }
		public double candidatedV { get; set; }
		public double candidatedQ { get; set; }

		public string firstProceededKey { get; set; }
		public double firstProceededV { get; set; }
		public double firstProceededQ { get; set; }

		public string secondProceededKey { get; set; }

		public double secondProceededV { get; set; }
		public double secondProceededQ { get; set; }

		public double Lambda { get; set; }
		public double Gamma1 { get; set; }
		public double Gamma2 { get; set; }



		public NextActionInformation()
		{
		}
	}
}
