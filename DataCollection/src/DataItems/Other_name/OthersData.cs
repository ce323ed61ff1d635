/*
 * Maps each app from GAAppCollection.Instance.GetOthers to a display name, using product_name when
 * it is non-empty and the app name otherwise. It then adds the session id and wraps the result
 * under the property other_name. Writes go through the indexer, so repeated keys overwrite the
 * earlier value instead of throwing. Initialize and Finialize only call the base versions with
 * logging and swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace DataCollection.DataItems.Other_name
{
    public class OthersData : DataBase
    {
        public string key = "others";
        public static OthersData Instance { get; } = new OthersData();
        public OthersData()
        {


        }

        /// <summary>
        /// Exceptions from base.Initialize are logged, not rethrown, and the begin and end lines
        /// are logged either way.
        /// </summary>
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


        public object GetOthersName()
        {
            // A later item with the same app_name (or a null one) replaces the earlier one, and
            // the session id replaces an app named "session_id".
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersName  begin");
                // A null list skips the loop and leaves only session_id. An exception from
                // GetOthers is logged and yields an empty dictionary.
                List<AllApp> others = GAAppCollection.Instance.GetOthers();
                if (others != null)
                {
                    foreach (var item in others)
                    {
                        if (string.IsNullOrEmpty(item.product_name))
                        {
                            // On this branch product_name is null or empty, so it falls back to
                            // app_name.
                            pairs[item.app_name ?? ""] = item.app_name;
                        }
                        else
                        {
                            // Every item with a null app_name lands on the key "", so the last
                            // such item wins.
                            pairs[item.app_name ?? ""] = item.product_name;
                        }
                    }
                }
                pairs["session_id"] = SessionIdHelper.sessionId;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersName has exception: " + ex.Message);
            }
            return new { other_name = pairs };
        }
    }
}
