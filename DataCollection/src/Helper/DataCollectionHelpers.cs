using Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DataCollection.Helper
{
    public class RegisryConfigHelper
    {
        public static RegisryConfigHelper Instance { get; } = new RegisryConfigHelper();

        /// <summary>
        /// Seconds between two reports: the DataCollection key's send_gadata_interval, 300 when it
        /// is not set.
        /// </summary>
        public int SendInterval
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(Constants.DATACOLLECTION_REG_PATH))
                {
                    return Convert.ToInt32(key?.GetValue(Constants.SEND_GADATA_INTERVAL_REG_KEY_NAME) ?? 300);
                }
            }
        }
    }

    public class SessionIdHelper
    {
        /// <summary>
        /// Marks the reports of one run of the add-in.
        /// </summary>
        public static string sessionId = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// What BatteryAI shows: PowerPredictLib's predict.json and the scanner's Start Menu apps.
    /// </summary>
    public class PowerPredictHelper
    {
        public static PowerPredictHelper Instance { get; } = new PowerPredictHelper();

        public string batteryAIDir => StartMenuScanner.StartMenuScanner.EnvironmentPath.NECPCSettingsBatteryAIDir;

        /// <summary>
        /// Null for a file that is missing or can't be read.
        /// </summary>
        public (List<PredictResult>, List<StartMenuScanner.DesktopAppItem>) ReadPredictAndDesktopInfo()
        {
            return (Read<List<PredictResult>>(PowerPredictLib.Constant.predict_file_name), Read<List<StartMenuScanner.DesktopAppItem>>("appList.json"));
        }

        private T Read<T>(string name) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(batteryAIDir + "\\" + name));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadPredictAndDesktopInfo {name} has exception: {ex.Message}");
                return null;
            }
        }
    }
}

namespace DataCollection
{
    /// <summary>
    /// The user's data-collection consent, which the consent dialog writes (the DataCollection key's
    /// enable = 1), and the gate that holds the items' updates while a state change is handled.
    /// </summary>
    public class SettingsDataHelper : DataBase
    {
        public static SettingsDataHelper Instance { get; } = new SettingsDataHelper();

        public static ManualResetEvent BlockDataUpdate = new ManualResetEvent(true);

        /// <summary>
        /// States change (and reports go out) only with the user's consent.
        /// </summary>
        public override bool AllowToChange()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Constants.DATACOLLECTION_REG_PATH))
            {
                return Convert.ToInt32(key?.GetValue("enable") ?? 0) == 1;
            }
        }
    }
}
