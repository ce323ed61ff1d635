/*
 * Turns the list from GAAppCollection.Instance.GetOthers into a dictionary of per-app
 * working-memory values. Each key is the app name plus "_memory_working" and each value is
 * memory_working_diff. It then adds the session id and wraps the dictionary under the property
 * other_memory_working. Initialize and Finialize only call the base versions with logging and
 * swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.Other_memory_working
{
    public class OthersMemoryWorkingData : DataBase
    {
        public string key = "others";
        public static OthersMemoryWorkingData Instance { get; } = new OthersMemoryWorkingData();
        public OthersMemoryWorkingData()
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
        /// Every app key ends in "_memory_working", so none can clash with session_id, and a null
        /// app_name gives the bare key "_memory_working". Two items with the same app_name make Add
        /// throw. The catch then returns only the entries added before it, without session_id. A
        /// null list leaves just the session id.
        /// </summary>
        public object GetOthersMemoryWorking()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersMemoryWorking  begin");
                List<AllApp> others = GAAppCollection.Instance.GetOthers();
                if (others != null)
                {
                    foreach (var item in others)
                    {
                        pairs.Add(item.app_name + "_memory_working", item.memory_working_diff);
                    }
                }
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersMemoryWorking has exception: " + ex.Message);
            }
            return new { other_memory_working = pairs };
        }
    }
}
