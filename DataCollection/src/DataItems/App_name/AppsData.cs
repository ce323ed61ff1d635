/*
 * Builds a map from each app returned by GAAppCollection.Instance.GetApps to a display name, then
 * adds the shared session id. The display name is the DisplayName of a matching entry in an
 * appList.json file when one exists, and the app's own name otherwise. AppsData.Instance is one
 * object created with the type. Initialize and Finialize only wrap the base calls with logging.
 */
using DataCollection.Helper;
using Logging;
using Newtonsoft.Json;
using PowerPredictLib.Processes;
using StartMenuScanner;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataCollection.DataItems.App_name
{
    public class AppsData : DataBase
    {
        public string key = "apps";
        public static AppsData Instance { get; } = new AppsData();
        public AppsData()
        {

        }

        /// <summary>
        /// Any exception from base.Initialize is logged rather than rethrown, so the caller carries
        /// on.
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


        /// <summary>
        /// The file is read again on every call. Add throws on a repeated key, as with two apps of
        /// the same name or an app named session_id. The catch then logs it, and the method returns
        /// whatever entries were added before the throw.
        /// </summary>
        public object GetAppsName()
        {
            Dictionary<string, object> pairs = new Dictionary<string, object>();
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "GetAppsName  begin");

                List<AppItem> start_menu_apps = new List<AppItem>();
                List<AllApp> apps = GAAppCollection.Instance.GetApps();

                var apps_appList_path = StartMenuScanner.StartMenuScanner.EnvironmentPath.NECPCSettingsBatteryAIDir + "\\appList.json";

                // Without the file the list stays empty, so every app maps to its own name.
                if (File.Exists(apps_appList_path))
                {
                    start_menu_apps = JsonConvert.DeserializeObject<List<AppItem>>(System.IO.File.ReadAllText(apps_appList_path));
                }

                if (apps != null)
                {
                    foreach (var app in apps)
                    {
                        // Names are compared by lowercasing both sides, and the first match wins:
                        // a ProcessName of "Foo" matches an app_name of "foo".
                        var item = start_menu_apps.FirstOrDefault(start_menu_app => start_menu_app.ProcessName.ToLower().Equals(app.app_name.ToLower()));
                        if (item != null)
                        {
                            pairs.Add(app.app_name ?? "", item.DisplayName);
                        }
                        else
                        {
                            pairs.Add(app.app_name ?? "", app.app_name);
                        }
                    }
                }
                pairs.Add("session_id", SessionIdHelper.sessionId);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "GetAppsName has exception: " + ex.Message);
            }
            return new { app_name = pairs };
        }
    }
}
