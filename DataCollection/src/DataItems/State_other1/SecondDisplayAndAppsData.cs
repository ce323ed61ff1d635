/*
 * Provides display and foreground-application values, each as a shared data item.
 * SecondDisplayData keeps a previous, current and reported triple: Initialize and RefreshData set
 * it from a display count requested through DataProviderHelper. OnDisplayCountChanged updates the
 * triple from a count pushed by its caller and calls StateChanged on a flip. The SecondDisplay
 * getter returns the reported value before catching it up. The other classes keep no state and
 * work on each read: they return the foreground process name from TopAppInformation, look that
 * name up in a JSON app list under the local app data folder, or return CPU and memory totals from
 * GAAppCollection.
 */
using Logging;
using CALTETIXDataCollectionLib.Helper;
using Newtonsoft.Json;
using PowerPredictLib.Processes;
using TopAppList = StartMenuScanner.AppItem;
using System;
using System.Collections.Generic;
using System.IO;

namespace DataCollection.DataItems.State_other1
{
    /// <summary>
    /// 状态项：有无第二显示器
    /// </summary>
    public class SecondDisplayData : DataBase
    {
        /// <summary>
        /// Single shared instance. The private constructor keeps every update on this one object.
        /// </summary>
        public static SecondDisplayData Instance { get; } = new SecondDisplayData();

        private SecondDisplayData() { }

        /// <summary>
        /// Serialises OnDisplayCountChanged calls so their read-modify-write of the three fields
        /// cannot interleave.
        /// </summary>
        private static Object _lock_object = new Object();

        /// <summary>
        /// State as of the last detected flip, compared with _new_if_second_display.
        /// </summary>
        private bool _old_if_second_display;

        private bool _new_if_second_display;

        /// <summary>
        /// Value that the next SecondDisplay read returns. After a reported change it lags
        /// _new_if_second_display by one read.
        /// </summary>
        private bool _report_if_second_display;

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();

                // A failed count request yields 0, so the item starts as off unless the count
                // reaches Constants.SECOND_DISPLAY_COUNT.
                _new_if_second_display = GetDisplayCount() >= Constants.SECOND_DISPLAY_COUNT;

                _old_if_second_display = _new_if_second_display;
                _report_if_second_display = _old_if_second_display;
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

        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();

                _new_if_second_display = GetDisplayCount() >= Constants.SECOND_DISPLAY_COUNT;

                // Re-syncing all three fields drops any pending lagged report.
                _old_if_second_display = _new_if_second_display;
                _report_if_second_display = _old_if_second_display;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        public string SecondDisplay
        {
            get
            {
                // Example: after a change from off to on whose StateChanged returned true, this
                // read returns off and sets the report to on, so the next read returns on.
                var result = _report_if_second_display ? "on" : "off";

                _report_if_second_display = _new_if_second_display;

                return result;
            }
        }

        /// <summary>
        /// Asks DataProviderHelper for the count and parses it. A failed request or a non-integer
        /// reply is logged and returns 0.
        /// </summary>
        private int GetDisplayCount()
        {
            Logger.Log(Logger.LogSeverity.Info, "GetDisplayCount begin");
            var result = 0;
            try
            {
                result = int.Parse(DataProviderHelper.Instance.RequestData("state_other1", "get_display_count"));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetDisplayCount has exception: " + ex.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, string.Format("GetDisplayCount end, count: {0}", result));
            return result;
        }

        /// <summary>
        /// Takes a count already obtained by its caller, so unlike RefreshData it does not query
        /// DataProviderHelper itself.
        /// </summary>
        public void OnDisplayCountChanged(int displayCount)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, string.Format("OnDisplayCountChanged begin, displayCount:{0}", displayCount));
                try
                {
                    // Waits for SettingsDataHelper.BlockDataUpdate while holding _lock_object, so
                    // other notifications queue until updates are allowed.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnDisplayCountChanged, allow to update data");

                    // The pre-change value is reported first, so the getter's next read still
                    // shows the old state.
                    _report_if_second_display = _old_if_second_display;
                    _new_if_second_display = displayCount >= Constants.SECOND_DISPLAY_COUNT;
                    Logger.Log(Logger.LogSeverity.Info, string.Format("OnDisplayCountChanged, oldstate: {0}, newstate: {1}", _old_if_second_display, _new_if_second_display));

                    if (_new_if_second_display != _old_if_second_display)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "SecondDisplayData StateChanged occured");
                        // When StateChanged returns false the lag is dropped and the new value is
                        // reported at once. old advances only on a real flip, so repeated counts
                        // on the same side of the threshold do nothing.
                        var result = this.StateChanged(false);
                        Logger.Log(Logger.LogSeverity.Info, string.Format("SecondDisplayData StateChanged result:{0}", result));

                        if (!result)
                        {
                            _report_if_second_display = _new_if_second_display;
                        }

                        _old_if_second_display = _new_if_second_display;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnDisplayCountChanged has exception: " + ex.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnDisplayCountChanged end");
            }
        }

        /// <summary>
        /// Queries the count again and leaves the three state fields untouched, so it neither
        /// consumes nor changes a pending report.
        /// </summary>
        public string RealTimeValue()
        {
            if (GetDisplayCount() >= Constants.SECOND_DISPLAY_COUNT)
            {
                return "on";
            }
            else
            {
                return "off";
            }
        }
    }

    /// <summary>
    /// 状态项：最前端的进程名
    /// </summary>
    public class TopApNameData : DataBase
    {
        public static TopApNameData Instance { get; } = new TopApNameData();

        public TopApNameData() { }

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

        public string TopApName
        {
            get
            {
                // Evaluated again on every read; nothing is cached here.
                return TopAppInformation.Instance.GetActiveWindowProcessName();
            }
        }
    }

    /// <summary>
    /// 状态项：最前端的スタートメニュー収録アプリ名称(OL用)
    /// </summary>
    public class TopApSMenuNameData : DataBase
    {
        public static TopApSMenuNameData Instance { get; } = new TopApSMenuNameData();

        public TopApSMenuNameData() { }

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

        public string TopApSMenuName
        {
            get
            {
                string displayName = String.Empty;

                var processName = TopAppInformation.Instance.GetActiveWindowProcessName();
                Logger.Log(Logger.LogSeverity.Info, "TopApSMenuName's processName:" + processName);
                // A null process name returns an empty string without touching the app list.
                if (processName == null)
                {
                    return displayName;
                }

                // The app list is read from disk on every access, and no copy is kept between
                // reads.
                var appListFile = UserFolderHelper.GetLocalAppDataPath() + StartMenuScanner.StartMenuScanner.EnvironmentPath.NECPCSettingsBatteryAIDir2 + @"\appList.json";
                Logger.Log(Logger.LogSeverity.Info, "appList.json url:" + appListFile);
                // When the file is missing, the result stays empty.
                if (File.Exists(appListFile))
                {
                    var jsonSerializerSettings = new JsonSerializerSettings()
                    {
                        Formatting = Formatting.Indented
                    };
                    // This block has no try/catch, so a file read or JSON error propagates to the
                    // code reading the property.
                    var appCollections = JsonConvert.DeserializeObject<List<TopAppList>>(File.ReadAllText(appListFile), jsonSerializerSettings);
                    foreach (var appItem in appCollections)
                    {
                        // string.Equals is ordinal and case-sensitive, and the first matching
                        // entry wins. No match leaves the result empty. Example: a process name of
                        // notepad does not match an entry with Notepad.
                        if (appItem.ProcessName.Equals(processName))
                        {
                            displayName = appItem.DisplayName;
                            break;
                        }
                    }
                }
                Logger.Log(Logger.LogSeverity.Info, "TopApSMenuName's displayName:" + displayName);

                return displayName;
            }
        }
    }

    /// <summary>
    /// 状态项：gaAppsの累計CPU時間
    /// </summary>
    public class TotalCpuTimeData : DataBase
    {
        public static TotalCpuTimeData Instance { get; } = new TotalCpuTimeData();

        public TotalCpuTimeData() { }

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

        public double TotalCpuTime
        {
            get
            {
                // Delegates to GAAppCollection.Instance on every read and returns whatever total
                // that collection currently reports.
                return GAAppCollection.Instance.GetTotalCpuTime();
            }
        }
    }

    /// <summary>
    /// 状态项：gaAppsの累計使用メモリー量
    /// </summary>
    public class TotalMemoryWorkingData : DataBase
    {
        public static TotalMemoryWorkingData Instance { get; } = new TotalMemoryWorkingData();

        public TotalMemoryWorkingData() { }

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

        public double TotalMemoryWorking
        {
            get
            {
                // Same delegation as TotalCpuTime, for the memory total.
                return GAAppCollection.Instance.GetTotalMemoryWorking();
            }
        }
    }
}
