/*
 * Turns the list from GAAppCollection.Instance.GetOthers into a dictionary of per-app CPU values.
 * Each key is the app name plus "_cpu_time" and each value is cpu_usage_of_diff. It then adds the
 * session id and wraps the dictionary under the property other_cpu_time. Initialize and Finialize
 * only call the base versions with logging and swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.Other_cpu_time
{
    public class OthersCpuTimeData : DataBase
    {
        public string key = "others";
        public static OthersCpuTimeData Instance { get; } = new OthersCpuTimeData();

        public OthersCpuTimeData()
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
        /// Every app key ends in "_cpu_time", so none can clash with session_id, and a null
        /// app_name gives the bare key "_cpu_time". Two items with the same app_name make Add
        /// throw. The catch then returns only the entries added before it, without session_id. A
        /// null list leaves just the session id.
        /// </summary>
        public object GetOthersCpuTime()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersCpuTime  begin");
                List<AllApp> others = GAAppCollection.Instance.GetOthers();
                if (others != null)
                {
                    foreach (var item in others)
                    {
                        pairs.Add(item.app_name + "_cpu_time", item.cpu_usage_of_diff);
                    }
                }
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersCpuTime has exception: " + ex.Message);
            }
            return new { other_cpu_time = pairs };
        }
    }
}
