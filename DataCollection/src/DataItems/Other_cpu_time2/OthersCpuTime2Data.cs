/*
 * Turns the list from GAAppCollection.Instance.GetOthers2 into a dictionary of per-app CPU values.
 * Each key is the app name plus "_cpu_time" and each value is cpu_usage_of_diff. It then adds the
 * session id and wraps the dictionary under the property other_cpu_time2. Initialize and Finialize
 * only call the base versions with logging and swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.Other_cpu_time2
{
    public class OthersCpuTime2Data : DataBase
    {
        public string key = "others2";
        public static OthersCpuTime2Data Instance { get; } = new OthersCpuTime2Data();
        public OthersCpuTime2Data()
        {

        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Finialize end");
        }


        /// <summary>
        /// App keys all end in "_cpu_time", so they cannot collide with session_id, and a null
        /// app_name yields the key "_cpu_time". A repeated app_name makes Add throw, and the catch
        /// returns just the entries added before it, with no session_id. If GetOthers2 returns
        /// null, only the session id is added.
        /// </summary>
        public object GetOthersCpuTime2()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersCpuTime2  begin");
                List<AllApp> others2 = GAAppCollection.Instance.GetOthers2();
                if (others2 != null)
                {
                    foreach (var item in others2)
                    {
                        pairs.Add(item.app_name + "_cpu_time", item.cpu_usage_of_diff);
                    }
                }
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersCpuTime2 has exception: " + ex.Message);
            }
            return new { other_cpu_time2 = pairs };
        }
    }
}
