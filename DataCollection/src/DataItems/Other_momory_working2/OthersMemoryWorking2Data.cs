/*
 * Turns the list from GAAppCollection.Instance.GetOthers2 into a dictionary of per-app
 * working-memory values. Each key is the app name plus "_memory_working" and each value is
 * memory_working_diff. It then adds the session id and wraps the dictionary under the property
 * other_memory_working2. Initialize and Finialize only call the base versions with logging and
 * swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.Other_momory_working2
{
    public class OthersMemoryWorking2Data : DataBase
    {
        public string key = "others2";
        public static OthersMemoryWorking2Data Instance { get; } = new OthersMemoryWorking2Data();
        public OthersMemoryWorking2Data()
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
        /// App keys all end in "_memory_working", so they cannot collide with session_id, and a
        /// null app_name yields the key "_memory_working". A repeated app_name makes Add throw, and
        /// the catch returns just the entries added before it, with no session_id. If GetOthers2
        /// returns null, only the session id is added.
        /// </summary>
        public object GetOthersMemoryWorking2()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersMemoryWorking2  begin");
                List<AllApp> others2 = GAAppCollection.Instance.GetOthers2();
                if (others2 != null)
                {
                    foreach (var item in others2)
                    {
                        pairs.Add(item.app_name + "_memory_working", item.memory_working_diff);
                    }
                }
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersMemoryWorking2 has exception: " + ex.Message);
            }
            return new { other_memory_working2 = pairs };
        }
    }
}
