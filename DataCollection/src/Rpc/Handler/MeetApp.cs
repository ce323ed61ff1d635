using System;

namespace DataCollection.Rpc.Handler {
	/// <summary>
	/// Plain data holder with no behavior; all three fields start null until set.
	/// </summary>
	public class MeetApp {
		public String meetName;
		public String processName;
		public String uiName;
	}
}
