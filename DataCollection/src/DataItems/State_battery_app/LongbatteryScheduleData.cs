/*
 * Tracks whether a calendar schedule is set under the Calender registry subkey and reports it
 * through CalenderData as "on", "off" or "unsupported". Support is 1 when the subkey exists, and
 * the state is 1 when its "type" value is non-empty. Initialize and RefreshData set the old, new
 * and report state equal. WatchData starts a RegistryWatcher only if the subkey exists at that
 * moment, and its handler rereads both values. When StateChanged(false) returns true, the report
 * field keeps the previous state until the next CalenderData read advances it.
 */
using Microsoft.Win32;
using System;
using System.Management;
using DataCollection.DataItems;
using CALTETIXDataCollectionLib.Utils;
using Logging;
using static Logging.Logger;
using CALTETIXDataCollectionLib.Helper;

namespace DataCollection.DataItems.State_battery_app
{
    /// <summary>
    /// Singleton data item, reached only through Instance.
    /// </summary>
    public class LongbatteryScheduleData : DataBase
    {
        /// <summary>
        /// 1 when the Calender subkey existed at the last check, otherwise 0. Initialize and the
        /// change handler set it; RefreshData does not.
        /// </summary>
        private int _calender_support;


        /// <summary>
        /// Old is the last state the handler accepted, new the latest read, and report what the
        /// next CalenderData read returns. Each holds 0 or 1.
        /// </summary>
        private int _old_calender;
        private int _new_calender;
        private int _report_calender;

        //突発イベント監視用
        private CALTETIXDataCollectionLib.Helper.RegistryWatcher _registry_watcher = null;

        public static LongbatteryScheduleData Instance { get; } = new LongbatteryScheduleData();
        /// <summary>
        /// Static lock that serializes OnCalenderRegistryKeyValueChanged calls across events.
        /// </summary>
        private static object _lock_object = new object();
        /// <summary>
        /// CalenderData
        /// </summary>
        public string CalenderData
        {
            // Reading moves the report state to the new one. Example: old is 0, "type" gets set so
            // new is 1, and StateChanged returns true. The first read returns "off" and the second
            // returns "on". When support is 0 the result is "unsupported", but the report state
            // still advances.
            get
            {
                string ret_value = string.Empty;
                try
                {
                    if (_calender_support == 1)
                    {
                        ret_value = (_report_calender==1) ? "on" : "off";
                    }
                    else
                    {
                        ret_value = "unsupported";
                    }
                    _report_calender = _new_calender;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "CalenderData Getter has exception: " + ex.Message);
                }
                return ret_value;
            }
        }

        private LongbatteryScheduleData() { }


        public override void Initialize()
        {
            Logger.Log(LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();

                // When the subkey is missing, the state fields keep their values (0 on first
                // start), and CalenderData returns "unsupported".
                _calender_support = ReadCalenderSupport();

                if(_calender_support != 0)
                {
                    _new_calender = ReadCalenderType();
                    _old_calender = _new_calender;
                    _report_calender = _old_calender;
                }

            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "Initialize end");
        }
        public override void Finialize()
        {
            Logger.Log(LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();

            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "Finialize end");
        }

        public override void WatchData()
        {
            Logger.Log(LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();

                //find out exist registry path,if not exist do nothing
                if (RegistryUtils.IsRegKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "Calender"))
                {
                    // The watcher exists only if the subkey exists now; if the subkey appears
                    // later, no events arrive until WatchData runs again.
                    _registry_watcher = new RegistryWatcher(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\Calender");
                    _registry_watcher.RegistryKeyValueChanged += OnCalenderRegistryKeyValueChanged;
                    _registry_watcher.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "WatchData has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "WatchData end");
        }

        public override void UnWatchData()
        {
            Logger.Log(LogSeverity.Info, "UnWatchData begin");
            try
            {
                base.UnWatchData();

                // The null-conditional lets this run when WatchData never created a watcher.
                _registry_watcher?.Dispose();
                _registry_watcher = null;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "UnWatchData has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "UnWatchData end");
        }

        public override void RefreshData()
        {
            Logger.Log(LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();

                // Uses the cached support flag, so a subkey created since the last check is not
                // read here.
                if (_calender_support != 0)
                {
                    _new_calender = ReadCalenderType();
                    _old_calender = _new_calender;
                    _report_calender = _old_calender;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "RefreshData end");
        }

        private int ReadCalenderSupport()
        {
            Logger.Log(LogSeverity.Info, "ReadCalenderSupport begin");
            int ret_value = 0;
            try
            {
                // An exception leaves 0, so an unreadable key counts as unsupported.
                ret_value=RegistryUtils.IsRegKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "Calender") ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "ReadCalenderSupport has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, String.Format("ReadCalenderSupport end, calenderSupport: {0}", ret_value));

            return ret_value;
        }

        private int ReadCalenderType()
        {
            Logger.Log(LogSeverity.Info, "ReadCalenderType begin");
            int ret_value = 0;
            try
            {

                if (RegistryUtils.IsRegKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "Calender"))
                {
                    var active_type = RegistryUtils.GetRegKeyValue(
                        Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\Calender", "type")?.ToString();
                    // Only presence matters: any non-empty "type" text gives 1, and its content is
                    // not parsed.
                    ret_value = !string.IsNullOrEmpty(active_type) ? 1 : 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "ReadCalenderType has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, String.Format("ReadCalenderType end, calenderType: {0}", ret_value));
            return ret_value;
        }

        private void OnCalenderRegistryKeyValueChanged(object sender, RegistryWatcher.RegistryKeyValueChangedArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged begin");
                try
                {
                    // Blocks until BlockDataUpdate is signalled while still holding the lock, so
                    // later events wait behind this one.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged, allow to update data");

                    // Support is checked again because the subkey may no longer exist. If it is
                    // gone, the method returns early, skips the final "end" log and leaves all
                    // state fields untouched.
                    _calender_support = ReadCalenderSupport();
                    if (_calender_support == 0)
                    {
                        Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged calender not support, return");
                        return;
                    }
                    // Resets report to the last accepted state, dropping any change not yet read
                    // through CalenderData.
                    _report_calender = _old_calender;
                    _new_calender = ReadCalenderType();
                    Logger.Log(LogSeverity.Info, String.Format("OnCalenderRegistryKeyValueChanged, oldstate: {0}, newstate: {1}", _old_calender, _new_calender));

                    if (_old_calender != _new_calender)
                    {
                        Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged StateChanged occured");
                        bool result = StateChanged(false);
                        Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged StateChanged result:" + result);
                        // With a false result, the new state is reported at once rather than after
                        // one more read.
                        if (!result)
                        {
                            _report_calender = _new_calender;
                        }
                        // Old advances whatever the result, so later events compare against this
                        // state.
                        _old_calender = _new_calender;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "OnCalenderRegistryKeyValueChanged has exception: " + ex.Message);
                }
                Logger.Log(LogSeverity.Info, "OnCalenderRegistryKeyValueChanged end");
            }
        }
    }
}
