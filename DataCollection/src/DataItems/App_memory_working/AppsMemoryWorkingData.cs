/*
 * Builds a dictionary that maps each app from GAAppCollection to its memory_working_diff, adds the
 * session id, and returns it wrapped in an anonymous object. Initialize and Finialize only call
 * the base versions, and log any exception instead of passing it on.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.App_memory_working
{
    /// <summary>
    /// Reports each app's memory_working_diff under "&lt;app_name&gt;_memory_working", plus the
    /// session id.
    /// </summary>
    public class AppsMemoryWorkingData : DataBase
    {
        public string key = "apps";
        public static AppsMemoryWorkingData Instance { get; } = new AppsMemoryWorkingData();
        public AppsMemoryWorkingData()
        {

        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                // An exception here is logged at Error and not rethrown, so the caller cannot tell
                // that initialization failed.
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


        public object GetAppsMemoryWorking()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetAppsMemoryWorking  begin");
                List<AllApp> apps = GAAppCollection.Instance.GetApps();
                // A null list skips the loop, so the result holds only session_id.
                if (apps != null)
                {
                    foreach (var item in apps)
                    {
                        // A null app_name becomes "_memory_working". Repeated names throw on Add
                        // and stop the loop.
                        pairs.Add(item.app_name + "_memory_working", item.memory_working_diff);
                    }
                }
                // App keys always end in "_memory_working", so this key never replaces an app
                // entry.
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level, and the pairs built before the failure are
                // still returned.
                Logger.Log(Logger.LogSeverity.Info, "GetAppsMemoryWorking has exception: " + ex.Message);
            }
            // The pairs are wrapped under app_memory_working. For example, app "chrome" with diff
            // 5 gives { app_memory_working = { chrome_memory_working = 5, session_id = ... } }.
            return new { app_memory_working = pairs };
        }
    }
}
