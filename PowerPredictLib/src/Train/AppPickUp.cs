/*
 * Holds an app name with a count and summed CPU time.
 */
namespace PowerPredictLib.Train
{
	public class AppPickUp
	{
		public string app_name;
		public int count;
		public double sum_cpu_time;

		public AppPickUp()
		{
		}
	}

}
