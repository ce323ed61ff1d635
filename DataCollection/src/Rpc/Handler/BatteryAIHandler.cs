/*
 * Builds the list of battery-saving advice entries for the UI. When the registry holds a
 * long-battery-mode lifetime, it merges power predictions with desktop app entries and keeps only
 * apps reported by the app RPC contract or listed as special. Each kept prediction's energy share
 * becomes an estimated remaining time. Special apps get their share recomputed from their own,
 * service and movie/audio factors, and USB and second-display entries are added when their flags
 * are on. The result is filtered, sorted and de-duplicated, and its count is cached for
 * GetAdviceDisplayNum. HandleCommand serializes it as the payload of the GetVisualProcessDatas
 * command, and AutoStartupHelper supplies the auto-start paths whose apps are excluded.
 */
using Evritra.VantageService.Utilities.Contract;

namespace DataCollection.Rpc.Handler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using DataCollection.Helper;
    using Evritra.VantageService.Utilities;
    using Logging;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using CALTETIXDataCollectionLib.Helper;
    using StartMenuScanner;
    using DataCollection.DataItems.State_overall;
    using DataCollection.DataItems.State_other1;
    using PowerPredictLib;
    using PowerPredictLib.Processes;

    /// <summary>
    /// One advice entry sent to the UI; remainTime is effectiveLifeTime multiplied by
    /// energy_percent and truncated to int, e.g. 600 × 0.25 gives 150.
    /// </summary>
    public class UIResult
    {
        public int id;
        public string appName;       // アプリ名
        public string icon;        // アプリのアイコン
        public int remainTime;          // 推定割合から算出した時間
        public string path;
        public int appType;
        public string processesName;
        /// <summary>
        /// Set when the app's target path is in the auto-start list; the final filter in
        /// GetVisualProcessDatas drops such entries, unless the special-app pass has reset the flag
        /// to false.
        /// </summary>
        public bool autoStart; //是否为自动启动项置灰

        /// <summary>
        /// Copied from the prediction, except for the USB entry, where it is the sum of the USB
        /// access-rate and USB-memory rates.
        /// </summary>
        public double predict_energy_rate;
        public double energy_percent;
        public double predict_all;
    }
    public class AutoStartupHelper
    {
        /// <summary>
        /// Reads the saved auto-start list from a JSON file under the local app data folder and
        /// returns the executable paths left after removing excepted processes. A missing file
        /// gives an empty list, and any exception is logged and also gives an empty list.
        /// </summary>
        public static List<string> GetStartupApps()
        {
            var retValue = new List<string>();
            try
            {
                List<AppInfo> autoStartUpApps = new List<AppInfo>();
                string startUpPath = UserFolderHelper.GetLocalAppDataPath()+ StartMenuScanner.StartMenuScanner.EnvironmentPath.NECPCSettingsBatteryAIDir2+ "\\autoStartUp.json";
                Logger.Log(Logger.LogSeverity.Info, "GetStartupApps begin.");
                if (System.IO.File.Exists(startUpPath))
                {
                    autoStartUpApps = JsonConvert.DeserializeObject<List<AppInfo>>(System.IO.File.ReadAllText(startUpPath));
                }
                HashSet<string> uwp_familynames = new HashSet<string>();
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = autoStartUpApps.Count-1; i>=0; i--)
                {
                    foreach (var exceptProcess in SpecialAppManager.GetExceptAutoStartProcess())
                    {
                        // Substring test done after upper-casing and after lower-casing both
                        // sides, so differences in letter case do not prevent a match.
                        if (autoStartUpApps[i].ExePath.ToUpper().Contains(exceptProcess.ToUpper()) ||
                            autoStartUpApps[i].ExePath.ToLower().Contains(exceptProcess.ToLower()))
                        {
                            // Records the package family of a removed entry so that the other
                            // entries of the same package are removed afterwards too.
                            if(!string.IsNullOrEmpty(autoStartUpApps[i].FamilyName))
                                uwp_familynames.Add(autoStartUpApps[i].FamilyName);
                            autoStartUpApps.RemoveAt(i);
                            break;
                        }
                    }
                }
                // Drops the remaining entries whose FamilyName belongs to a removed package; empty
                // family names are never recorded, so entries without one are not matched here.
                autoStartUpApps = autoStartUpApps.Where(v => !uwp_familynames.Contains(v.FamilyName)).ToList();
                retValue = autoStartUpApps.Select(v => v.ExePath).ToList();
                Logger.Log(Logger.LogSeverity.Info, $"GetStartupApps end. {autoStartUpApps.Count()}");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetStartupApps has an Exception: "+ex.Message);
            }
            return retValue;
        }
    }
    public class BatteryAIHandler
    {
        public const string Contract = "BatteryAI";
        /// <summary>
        /// Count from the last run of GetVisualProcessDatas that reached the end, read and capped
        /// by GetAdviceDisplayNum; early returns and failed runs leave the previous value in place.
        /// </summary>
        static int advice_display_num = 0;

        /// <summary>
        /// Dispatches by exact command string; only GetVisualProcessDatas is handled. Unknown
        /// commands and exceptions are only logged, so the response keeps ErrorCode 0 and "Succeed"
        /// with an empty payload in those cases.
        /// </summary>
        public static Response HandleCommand(string command, string payload)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleCommand begin, command:"+command+", payload:"+payload);
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Request
            };

            try
            {
                if(command == "GetVisualProcessDatas")
                {
                    var uiResults =  GetVisualProcessDatas();
                    response.Payload = JsonConvert.SerializeObject(uiResults);
                    Logger.Log(Logger.LogSeverity.Info, "GetVisualProcessDatas response.Payload:"+ response.Payload);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Warn, "HandleCommand unkown command:"+command);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "HandleCommand has exception: "+ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "HandleCommand end");
            return response;
        }
        /// <summary>
        /// 获取预测数据底层调用
        /// </summary>
        public static List<UIResult> GetVisualProcessDatas()
        {
            // Returns an empty list whenever predictions or desktop entries are missing, long
            // battery mode is off, or any step throws.
            Logger.Log(Logger.LogSeverity.Info, "GetVisualProcessDatas start");
            var visualProcessDatas = new List<UIResult>();
            List<PredictResult> predict_value = null;
            List<StartMenuScanner.DesktopAppItem> user_desktop_app = null;
            // Stays -1 when the registry key or value is absent, which is treated as long battery
            // mode being off.
            int effectiveLifeTime = -1;
            try
            {
                (predict_value, user_desktop_app) = PowerPredictHelper.Instance.ReadPredictAndDesktopInfo();
                if (predict_value == null || user_desktop_app == null || predict_value.Count == 0 || user_desktop_app.Count == 0)
                {
                    return visualProcessDatas;
                }
                // whether in long battery mode
                using (RegistryKey regsitryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode"))
                {
                    if (regsitryKey != null)
                        effectiveLifeTime = int.Parse(regsitryKey.GetValue("EffectiveLifeTime", -1).ToString());
                }
                if (effectiveLifeTime < 0)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"GetVisualProcessDatas not in LongBattery Mode effectiveLifeTime : {effectiveLifeTime}");
                    return visualProcessDatas;
                }
                var autoStartups = AutoStartupHelper.GetStartupApps();
                var specialProcesses = SpecialAppManager.GetSpecialProcesses();
                // App names from the app RPC contract; a prediction is considered only when its
                // factor equals one of these or is a special process.
                var contorllerApps = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(RpcHelper.Instance.MakeRequest("app", "get_application_info"));
                bool movieOn = MovieFlagData.Instance.RealTimeValue() == "on";
                // Audio process names arrive as one string; special apps are later matched by a
                // substring test on their lower-cased process name.
                string video_audio_procname = RpcHelper.Instance.MakeRequest("app", "get_Audio_process_name");
                Logger.Log(Logger.LogSeverity.Info, $"GetVisualProcessDatas movieOn:{movieOn},video_list:{video_audio_procname}");
                // The special factor predictions are looked up once here; each may be null, and
                // the entry that depends on it is then not added or not adjusted.
                var moviePredictValue = predict_value.Where(v => v.factor == Constant.movie_flag_key).FirstOrDefault();
                var movieAudioPredictValue = predict_value.Where(v => v.factor == "audiodg$CALTETIX_SERVICE$").FirstOrDefault();
                var secondDisplayPredictValue = predict_value.Where(v => v.factor == Constant.second_diaplsy_key).FirstOrDefault();
                var usbMemoryPredictValue = predict_value.Where(v => v.factor == Constant.usb_memory_flag_key).FirstOrDefault();
                var usbRatePredictValue = predict_value.Where(v => v.factor == Constant.usb_acess_rate_key).FirstOrDefault();
                // Service-type predictions never become entries of their own; they count only
                // through the service-suffixed factor in the special-app pass.
                foreach (var item in predict_value.Where(v => v.type != AppType.Service).ToList())
                {
                    var app_name = item.factor;
                    if (app_name == "explorer")
                        continue;

                    if (contorllerApps.Where(v => v == app_name).Count() > 0 || specialProcesses.Contains(app_name))
                    {
                        // Case-insensitive match on process name; the first desktop entry wins,
                        // and predictions without one are dropped.
                        var appItem = user_desktop_app.Where(v => String.Equals(v.ProcessName, app_name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (appItem != null)
                        {
                            if (IsLESOrPST(appItem))
                                continue;
                            var uiResult = new UIResult();
                            //app uimodel data
                            uiResult.appName = appItem.DisplayName;
                            uiResult.predict_energy_rate = item.predict_energy_rate;
                            uiResult.predict_all = item.predict_all;
                            uiResult.remainTime = (int)(effectiveLifeTime * item.energy_percent);
                            uiResult.appType = (int)item.type;
                            uiResult.processesName = app_name;
                            uiResult.energy_percent = item.energy_percent;
                            uiResult.path = appItem.TargetPath;
                            // Matches only when the full target path, with trailing backslashes
                            // trimmed, equals an auto-start path exactly, since List.Contains
                            // compares case-sensitively.
                            bool isAuto = !string.IsNullOrEmpty(appItem.TargetPath) && autoStartups.Contains(Path.GetFullPath(appItem.TargetPath).TrimEnd('\\'));
                            uiResult.autoStart = isAuto;
                            // Icons are loaded from the Images folder under the battery AI
                            // directory; a missing file yields an empty icon string.
                            uiResult.icon = GetImageToBase64String(PowerPredictHelper.Instance.batteryAIDir + "\\Images\\" + appItem.MetroIconPath);
                            visualProcessDatas.Add(uiResult);
                        }
                    }
                }
                // For special apps the energy share is recomputed: the rates attributed to the app
                // are divided by what is left of the total.
                var special_apps = SpecialAppManager.special_apps;
                foreach (var item in visualProcessDatas)
                {
                    var app = special_apps.Where(v => v.processName == item.processesName).FirstOrDefault();
                    if (app != null)
                    {
                        // The plain name and the service-suffixed name are checked in the
                        // controller list separately; each adds its rate only when present.
                        var appFlag = contorllerApps.Contains(item.processesName);
                        var serviceFlag = contorllerApps.Contains(item.processesName + "$CALTETIX_SERVICE$");
                        double system_energy = 0;
                        if (appFlag)
                        {
                            system_energy = item.predict_energy_rate;
                        }
                        if (serviceFlag)
                        {
                            var service_value = predict_value.Where(v => v.factor == item.processesName + "$CALTETIX_SERVICE$").FirstOrDefault();
                            if (service_value != null)
                                system_energy += service_value.predict_energy_rate;
                        }
                        // Movie and audio rates are added only while the movie flag is on and the
                        // audio process string contains this app's lower-cased name; Meet-type
                        // apps also get their meeting UI name then.
                        if (movieOn && video_audio_procname.Contains(item.processesName.ToLower()))
                        {
                            if (app.type == SpecialType.Meet)
                            {
                                item.appName = app.meetUIname;
                            }
                            if(moviePredictValue != null)
                                system_energy += moviePredictValue.predict_energy_rate;
                            if (movieAudioPredictValue != null)
                                system_energy += movieAudioPredictValue.predict_energy_rate;
                        }
                        // Worked case: predict_all 10 and system_energy 2 leave 8, so
                        // energy_percent becomes 2 / 8 = 0.25 before rounding.
                        var without_special_energy = item.predict_all - system_energy;
                        item.autoStart = false;
                        // A zero remainder gives a share of 0, which makes remainTime 0 and
                        // removes the entry in the final filter.
                        item.energy_percent = without_special_energy != 0 ? Math.Round(system_energy / without_special_energy, PowerPredictConfig.Instance.digits) : 0;
                        item.remainTime = (int)(effectiveLifeTime * item.energy_percent);
                    }
                }
                // Left out when no desktop entry exists for this name.
                if(usbMemoryPredictValue!=null && usbRatePredictValue !=null && UsbMemoryFlagData.Instance.UsbMemoryFlag == "on"
                    && user_desktop_app.Where(v => String.Equals(v.ProcessName, Constant.caltetix_usb_name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() is StartMenuScanner.DesktopAppItem usbItem)
                {
                    // Combines the access-rate and memory rates, e.g. 1 + 1 = 2 with predict_all
                    // 10 gives 2 / (10 − 2) = 0.25, rounded to the configured digits.
                    var sum_usb_rate = usbRatePredictValue.predict_energy_rate + usbMemoryPredictValue.predict_energy_rate;
                    var without_special = usbRatePredictValue.predict_all - sum_usb_rate;
                    var uiResult = new UIResult();
                    uiResult.appName = usbItem.DisplayName;
                    uiResult.appType = (int)AppType.USB;
                    uiResult.processesName = Constant.caltetix_usb_name;
                    uiResult.predict_energy_rate = sum_usb_rate;
                    uiResult.predict_all = usbRatePredictValue.predict_all;
                    uiResult.energy_percent = Math.Round(sum_usb_rate / without_special, PowerPredictConfig.Instance.digits);
                    uiResult.remainTime = (int)(effectiveLifeTime * uiResult.energy_percent);
                    uiResult.path = usbItem.TargetPath;
                    uiResult.autoStart = false;
                    uiResult.icon = GetImageToBase64String(PowerPredictHelper.Instance.batteryAIDir + "\\Images\\" + usbItem.MetroIconPath);
                    visualProcessDatas.Add(uiResult);
                }
                // The second-display entry reuses the prediction's own energy_percent without
                // recomputing it.
                if (secondDisplayPredictValue != null && SecondDisplayData.Instance.RealTimeValue() =="on"
                    && user_desktop_app.Where(v => String.Equals(v.ProcessName, Constant.caltetix_display_name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() is StartMenuScanner.DesktopAppItem displayItem)
                {
                    var uiResult = new UIResult();
                    uiResult.appName = displayItem.DisplayName;
                    uiResult.remainTime = (int)(effectiveLifeTime * secondDisplayPredictValue.energy_percent);
                    uiResult.appType = (int)AppType.Display;
                    uiResult.processesName = Constant.caltetix_display_name;
                    uiResult.predict_energy_rate = secondDisplayPredictValue.predict_energy_rate;
                    uiResult.predict_all = secondDisplayPredictValue.predict_all;
                    uiResult.energy_percent = secondDisplayPredictValue.energy_percent;
                    uiResult.path = displayItem.TargetPath;
                    uiResult.autoStart = false;
                    uiResult.icon = GetImageToBase64String(PowerPredictHelper.Instance.batteryAIDir + "\\Images\\" + displayItem.MetroIconPath);
                    visualProcessDatas.Add(uiResult);
                }
                // Keeps entries at or above the configured percent limit, with positive remaining
                // time and not auto-started, longest remaining time first.
                visualProcessDatas = visualProcessDatas.Where(v => v.energy_percent >= PowerPredictConfig.Instance.l_percent_limit
                                                                                    && v.remainTime > 0 && v.autoStart == false).OrderByDescending(v => v.remainTime).ToList();
                // Runs after sorting and removes entries in place, so the order of the remaining
                // entries is kept.
                FilterMettingResults(visualProcessDatas);
                advice_display_num = visualProcessDatas.Count;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetVisualProcessDatas has exception: " + ex.Message);
                // The entries gathered so far are not filtered: none is returned.
                visualProcessDatas.Clear();
            }
            return visualProcessDatas;
        }

        /// <summary>
        /// For each meeting app UI name, removes the plain-named entries when an entry with either
        /// suffixed form of that name is also present. The list is changed in place, and an
        /// exception for one name is swallowed before the next name is tried.
        /// </summary>
        public static void FilterMettingResults(List<UIResult> uiResults)
        {
            var meetApps = PowerPredictLib.SpecialAppManager.GetMeetApps().Select(v => v.uiName).ToList();
            foreach (var appName in meetApps)
            {
                try
                {
                    var names = uiResults.Where(v => v.appName == appName).ToList();
                    var nameWithSuffixs = uiResults.Where(v => v.appName == appName + "(会議中)" 
                                                            || v.appName == appName + "(通話中)").ToList();
                    if(names.Count>0 && nameWithSuffixs.Count>0)
                    {
                        foreach (var resultItem in names)
                        {
                            uiResults.Remove(resultItem);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                }
            }
        }
        /// <summary>
         /// 将图片转化为base64编码
        /// </summary>
        public static string GetImageToBase64String(string path)
        {
            // Builds a data URI: a JPEG MIME prefix followed by the file's bytes in Base64.
            // Returns an empty string when the file is absent or cannot be read.
            string imagestr = string.Empty;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    byte[] imagebytes = System.IO.File.ReadAllBytes(path);
                    imagestr = "data:image/jpeg;base64,";
                    imagestr += Convert.ToBase64String(imagebytes); //convert to base64
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetImageToBase64StringAsync has exception: " + ex.Message +", path:" + path);
            }
            return imagestr;
        }
        /// <summary>
        /// True only when the target path contains Settings.exe and the display name contains one
        /// of two fixed names, all compared case-insensitively; null fields or any exception give
        /// false.
        /// </summary>
        public static bool IsLESOrPST(StartMenuScanner.DesktopAppItem appItem)
        {
            try
            {
                if (appItem != null && appItem.TargetPath != null && appItem.DisplayName != null)
                    if(appItem.TargetPath?.IndexOf("Settings.exe", StringComparison.OrdinalIgnoreCase) >= 0
                        && (appItem.DisplayName?.IndexOf("PC設定ツール", StringComparison.OrdinalIgnoreCase) >= 0
                        || appItem.DisplayName?.IndexOf("LAVIEかんたん設定", StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// On AC power returns 0 and resets the cached count; otherwise returns the count from the
        /// last run capped at 5, e.g. 8 entries give 5.
        /// </summary>
        public static int GetAdviceDisplayNum()
        {
            var isAcAttached = Evritra.Devices.PowerStatus.PowerLineStatus == Evritra.Devices.PowerLineStatus.Online;

            //while charging the notify center will not show any advices
            if (isAcAttached)
            {
                advice_display_num = 0;
                return 0;
            }
            return advice_display_num > 5 ? 5 : advice_display_num;
        }
    }
}
