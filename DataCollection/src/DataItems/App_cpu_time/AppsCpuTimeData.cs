/*
 * Produces the app_cpu_time data item. It holds one entry per app from GAAppCollection, keyed by
 * the app name with a _cpu_time suffix and holding that app's cpu_usage_of_diff value, plus the
 * session id. Initialize and Finialize wrap the base calls and log exceptions rather than
 * rethrowing them.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.App_cpu_time
{
    public class AppsCpuTimeData : DataBase
    {
        public static AppsCpuTimeData Instance { get; } = new AppsCpuTimeData();
        public string key = "apps";
        public AppsCpuTimeData()
        { 
        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, $"Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, $"Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, $"Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Finialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, $"Finialize end");
        }
        public object GetAppsCpuTime()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, $"GetAppsCpuTime  begin");

                // A null result yields no app entries, but the item still gets session_id.
                var apps = GAAppCollection.Instance.GetApps();
                if(apps != null)
                {
                    foreach (var app in apps)
                    {
                        // If two apps share a name, Add throws, and the catch returns the entries
                        // so far without session_id.
                        values.Add(app.app_name + "_cpu_time", app.cpu_usage_of_diff);
                    }
                }
                // This sits inside the try, unlike in the ad_energy items, so any earlier
                // exception drops session_id from the result.
                values.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Info, $"GetAppsCpuTime has exception: {e.Message}");
            }

            // The data_type sent is app_cpu_time, while the key field holds apps.
            return new
            {
                data_type = "app_cpu_time",
                datas = values
            };
        }
    }
}
