/*
 * Maps each app from GAAppCollection.Instance.GetOthers2 to a display name, using product_name
 * when it is non-empty and the app name otherwise. It then adds the session id and wraps the
 * result under the property other_name2. Writes use the indexer, so a repeated key overwrites the
 * earlier value rather than throwing. Initialize and Finialize only call the base versions with
 * logging and swallow their exceptions.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;


namespace DataCollection.DataItems.Other_name2
{
    public class Others2Data : DataBase
    {
        public string key = "others2";
        public static Others2Data Instance { get; } = new Others2Data();
        public Others2Data()
        {

        }

        /// <summary>
        /// An exception from base.Initialize is logged and not rethrown, and the begin and end
        /// lines are logged either way.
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


        public object GetOthersName2()
        {
            // A later item with the same app_name (or a null one) replaces the earlier one, and
            // the session id replaces an app named "session_id".
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersName2  begin");
                // If the list is null the loop is skipped and only session_id is written. An
                // exception from GetOthers2 is logged and leaves the dictionary empty.
                List<AllApp> others2 = GAAppCollection.Instance.GetOthers2();
                if (others2 != null)
                {
                    foreach (var item in others2)
                    {
                        if (string.IsNullOrEmpty(item.product_name))
                        {
                            // A null or empty product_name falls back to app_name.
                            pairs[item.app_name ?? ""] = item.app_name;
                        }
                        else
                        {
                            // Items whose app_name is null all share the key "", so the last of
                            // them wins.
                            pairs[item.app_name ?? ""] = item.product_name;
                        }
                    }
                }
                pairs["session_id"] = SessionIdHelper.sessionId;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetOthersName2 has exception: " + ex.Message);
            }
            return new { other_name2 = pairs };
        }
    }
}
