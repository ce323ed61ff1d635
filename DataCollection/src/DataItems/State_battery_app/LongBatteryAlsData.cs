/*
 * Reports a registry-held ALS setting as on, off or unsupported through a single shared data item.
 * Initialize and RefreshData read a capability value and a check value from the ALS subkey under
 * HKLM. WatchData starts a RegistryWatcher whose callback re-reads both values and calls
 * StateChanged when the check value flips. Three fields hold the previous, current and
 * to-be-reported check values. The AlsData getter returns the reported value and then catches it
 * up to the current one, so the first read after a reported change shows the pre-change state.
 */
using Logging;
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using System;
using static CALTETIXDataCollectionLib.Helper.RegistryWatcher;

namespace DataCollection.DataItems.State_battery_app
{
    /// <summary>
    /// 状態項：光センサーを用いた画面の明るさ再調整抑制機能
    /// </summary>
    public class LongBatteryAlsData : DataBase
    {
        /// <summary>
        /// Single shared instance. The constructor is private, so every caller and the registry
        /// callback work on this one object.
        /// </summary>
        public static LongBatteryAlsData Instance { get; } = new LongBatteryAlsData();

        private LongBatteryAlsData() { }

        /// <summary>
        /// Serialises OnAlsRegistryKeyValueChanged so that two watcher notifications cannot
        /// interleave their updates of the three check fields.
        /// </summary>
        private static Object _lock_object = new Object();

        /// <summary>
        /// Capability read from the registry. A value of 0 means unsupported or unreadable and
        /// stops the check value from being read. Only the exact value 1 lets AlsData report on or
        /// off.
        /// </summary>
        private int _als_support = 0;

        /// <summary>
        /// Check value as of the last detected flip. It is compared with _new_alscheck to decide
        /// whether StateChanged must be called.
        /// </summary>
        private int _old_alscheck;

        /// <summary>
        /// Most recent check value read from the registry.
        /// </summary>
        private int _new_alscheck;

        /// <summary>
        /// Value that the next AlsData read returns. After a reported change it lags _new_alscheck
        /// by one read.
        /// </summary>
        private int _report_alscheck;

        /// <summary>
        /// Created only by WatchData when the ALS subkey exists. UnWatchData disposes and clears
        /// it.
        /// </summary>
        private RegistryWatcher _registry_watcher;

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();

                // A capability of 0 (missing key, empty value or parse failure) skips the block,
                // so all three check fields stay at 0.
                _als_support = ReadAlsCapibility();
                if (_als_support != 0)
                {
                    _new_alscheck = ReadAlsCheck();

                    // All three fields start equal, so no change is pending right after start-up.
                    _old_alscheck = _new_alscheck;
                    _report_alscheck = _old_alscheck;
                }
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

                if (_als_support != 0)
                {
                    _new_alscheck = ReadAlsCheck();

                    // Re-syncing all three fields drops any pending lagged report, so the next
                    // read after a refresh shows the live value.
                    _old_alscheck = _new_alscheck;
                    _report_alscheck = _old_alscheck;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        public string AlsData
        {
            get
            {
                var result = string.Empty;
                try
                {
                    // Only exactly 1 counts as supported here. Initialize and RefreshData read the
                    // check value for any nonzero capability, so a capability of 2, for example,
                    // still reads as unsupported.
                    if (_als_support == 1)
                    {
                        // Any check value other than 1 reports off, including the 0 returned by a
                        // failed read.
                        result = _report_alscheck == 1 ? "on" : "off";
                    }
                    else
                    {
                        result = "unsupported";
                    }

                    // After every read the reported value catches up to the current one. Example:
                    // after a change from 0 to 1 whose StateChanged returned true, the first read
                    // gives off and the next gives on.
                    _report_alscheck = _new_alscheck;

                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "AlsData Getter Has an exception: " + ex.Message);
                }

                return result;
            }
        }

        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();

                // The watcher starts only when the ALS subkey exists at this moment. If the subkey
                // appears later, no change is observed until WatchData runs again.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "ALS"))
                {
                    _registry_watcher = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ALS");
                    _registry_watcher.RegistryKeyValueChanged += OnAlsRegistryKeyValueChanged;
                    _registry_watcher.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "WatchData has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "WatchData end");
        }

        public override void UnWatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "UnWatchData begin");
            try
            {
                base.UnWatchData();

                // The null-conditional call keeps UnWatchData harmless when WatchData never
                // created a watcher.
                _registry_watcher?.Dispose();
                _registry_watcher = null;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "UnWatchData has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "UnWatchData end");
        }

        /// <summary>
        /// Returns the Capibility value as an integer. It returns 0 when the subkey or value is
        /// missing or empty, or when Int32.Parse throws on non-integer text and the exception is
        /// caught.
        /// </summary>
        private int ReadAlsCapibility()
        {
            Logger.Log(Logger.LogSeverity.Info, "ReadAlsCapibility begin");
            var alsCapibility = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "ALS"))
                {
                    var alsCapibilityValue = RegistryUtils.GetRegKeyValue(
                        RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ALS", "Capibility")?.ToString();
                    if (!string.IsNullOrEmpty(alsCapibilityValue))
                    {
                        alsCapibility = Int32.Parse(alsCapibilityValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ReadAlsCapibility has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, string.Format("ReadAlsCapibility end, alsCapibility: {0}", alsCapibility));

            return alsCapibility;
        }

        /// <summary>
        /// Follows the same pattern as ReadAlsCapibility for AlsCheckVal. A missing or unparsable
        /// value also yields 0, so it cannot be told apart from a stored 0.
        /// </summary>
        private int ReadAlsCheck()
        {
            Logger.Log(Logger.LogSeverity.Info, "ReadAlsCheck begin");
            var alsCheck = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "ALS"))
                {
                    var alsCheckValue = RegistryUtils.GetRegKeyValue(
                        RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ALS", "AlsCheckVal")?.ToString();
                    if (!string.IsNullOrEmpty(alsCheckValue))
                    {
                        alsCheck = Int32.Parse(alsCheckValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ReadAlsCheck has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, string.Format("ReadAlsCheck end, alsCheck: {0}", alsCheck));

            return alsCheck;
        }

        private void OnAlsRegistryKeyValueChanged(object sender, RegistryKeyValueChangedArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, "OnAlsRegistryKeyValueChanged begin");
                try
                {
                    // Blocks until SettingsDataHelper.BlockDataUpdate lets updates through. The
                    // wait happens while _lock_object is held, so later notifications queue behind
                    // it.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnAlsRegistryKeyValueChanged, allow to update data");

                    // The capability is re-read on every notification. When it drops to 0 the
                    // method returns with the check fields untouched, and AlsData then reports
                    // unsupported.
                    _als_support = ReadAlsCapibility();
                    if (_als_support == 0)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnAlsRegistryKeyValueChanged als not support, return");
                        return;
                    }

                    // The pre-change value is reported first. Example: old 0 and a newly read 1
                    // with StateChanged returning true leaves the report at 0, so the getter gives
                    // off once and then on.
                    _report_alscheck = _old_alscheck;

                    _new_alscheck = ReadAlsCheck();
                    Logger.Log(Logger.LogSeverity.Info, string.Format("OnAlsRegistryKeyValueChanged, oldstate: {0}, newstate: {1}", _old_alscheck, _new_alscheck));

                    if (_old_alscheck != _new_alscheck)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnAlsRegistryKeyValueChanged StateChanged occured");
                        // StateChanged comes from DataBase. When it returns false the lag is
                        // dropped and the new value is reported at once.
                        var result = this.StateChanged(false);
                        Logger.Log(Logger.LogSeverity.Info, string.Format("OnAlsRegistryKeyValueChanged StateChanged result:{0}", result));

                        if (!result)
                        {
                            _report_alscheck = _new_alscheck;
                        }

                        // old advances only when the value actually differed, so repeated
                        // notifications carrying the same value never call StateChanged.
                        _old_alscheck = _new_alscheck;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnAlsRegistryKeyValueChanged has exception: " + ex.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnAlsRegistryKeyValueChanged end");
            }
        }
    }
}
