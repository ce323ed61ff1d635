/*
 * Gathers the app lists held by the desktop and store app managers and writes them as indented
 * JSON into the BatteryAI folder; any failure is logged, not thrown.
 */
using Logging;
using Newtonsoft.Json;
using StartMenuScanner.StartMenuScanner;
using System;
using System.IO;
using System.Linq;

namespace StartMenuScanner.StoreScanner
{
    public class AppListInfo
    {
        /// <summary>
        /// Writes the desktop and store apps to appList.json in the BatteryAI folder.
        /// </summary>
        public static void Save()
        {
            Logger.Log(Logger.LogSeverity.Info, "AppListInfo Save begin");
            try
            {
                // Desktop apps come first; the desktop list is empty until CacheAppList has run.
                var apps = DesktopAppMgr.Instanse.GetAppsInfo().Concat(StoreAppMgr.Instanse.GetAppsInfo()).ToList();
                File.WriteAllText(EnvironmentPath.NECPCSettingsBatteryAIDir + "\\appList.json", JsonConvert.SerializeObject(apps, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "AppListInfo Save has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "AppListInfo Save end");
        }
    }
}
