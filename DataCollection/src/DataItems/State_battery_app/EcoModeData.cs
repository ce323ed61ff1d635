/*
 * Tracks the eco mode number stored in the PowerSavingMode registry key, together with the active
 * power plan name, and reports them through the ECOMode property. Initialize and RefreshData load
 * both into three field sets (old, new, report) and make them equal. WatchData starts two WMI
 * registry watchers whose handlers update those fields, and UnWatchData stops them. On an eco mode
 * change, when StateChanged(false) returns true, the report fields keep the previous state. The
 * next ECOMode read then yields the old label, and each read moves the report fields to the new
 * ones.
 */
using Microsoft.Win32;
using System;
using System.Management;
using DataCollection.DataItems;
using Logging;
using DataCollection.Common;
using static Logging.Logger;
using CALTETIXDataCollectionLib.Utils;
using CALTETIXDataCollectionLib.Helper;

namespace DataCollection.DataItems.State_battery_app
{
    /// <summary>
    /// Singleton data item; the private constructor makes Instance the only instance.
    /// </summary>
    public class EcoModeData : DataBase
    {
        /// <summary>
        /// _old_* hold the last state the change handler accepted, _new_* the latest read, and
        /// _report_* what the next ECOMode read returns.
        /// </summary>
        private int _old_ecomode;
        private int _new_ecomode;
        private int _report_ecomode;

        private string _old_ecomode_name = string.Empty;
        private string _new_ecomode_name = string.Empty;
        private string _report_ecomode_name = string.Empty;

        public static EcoModeData Instance { get; } = new EcoModeData();
        /// <summary>
        /// Static lock shared by every RegChangedHandleEvent call, so overlapping registry events
        /// are handled one at a time.
        /// </summary>
        private static object _lock_object = new object();

        private ManagementEventWatcher _ecomode_watcher;
        private ManagementEventWatcher _powerplan_watcher;

        /// <summary>
        /// EcoMode
        /// </summary>
        public string ECOMode
        {
            // Returns the label for the report value, then moves the report fields to the new
            // ones, so reading has a side effect. Example: the mode changes from 0 to 1 and
            // StateChanged returns true. The first read returns the power plan name stored for
            // mode 0, and the second returns the label derived from mode 1. Modes other than the
            // two constants fall back to the power plan name.
            get
            {
                string ret_value = string.Empty;
                try
                {
                    switch (_report_ecomode)
                    {
                        case Constants.ECO_MODE_LONGBATTERY:
                            ret_value = "ロングバッテリー";
                            break;
                        case Constants.ECO_MODE_ECO:
                            ret_value = "ECO";
                            break;
                        default:
                            ret_value = _report_ecomode_name;
                            break;
                    }
                    // The report fields advance only after ret_value is computed, so this read
                    // still shows the pending old state.
                    _report_ecomode = _new_ecomode;
                    _report_ecomode_name = _new_ecomode_name;
                    return ret_value;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "ECOMode Getter has exception: " + ex.Message);
                }
                return ret_value;
            }
        }

        private EcoModeData() { }

        public override void Initialize()
        {
            Logger.Log(LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();

                // Setting old, new and report from one read leaves no pending transition, so the
                // first ECOMode read shows the current state.
                _new_ecomode = ReadEcoMode();
                _old_ecomode = _new_ecomode;
                _report_ecomode = _old_ecomode;

                _new_ecomode_name = CALTETIXDataCollectionLib.StateBatteryApp.GetCurrentPowerPlanName();
                _old_ecomode_name = _new_ecomode_name;
                _report_ecomode_name = _old_ecomode_name;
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

        public override void RefreshData()
        {
            Logger.Log(LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();

                // Same reset as Initialize: any transition not yet read through ECOMode is
                // discarded.
                _new_ecomode = ReadEcoMode();
                _old_ecomode = _new_ecomode;
                _report_ecomode = _old_ecomode;

                _new_ecomode_name = CALTETIXDataCollectionLib.StateBatteryApp.GetCurrentPowerPlanName();
                _old_ecomode_name = _new_ecomode_name;
                _report_ecomode_name = _old_ecomode_name;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "RefreshData end");
        }

        public override void WatchData()
        {
            Logger.Log(LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();

                //eco monitor
                string type_query = "SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SOFTWARE\\\\CALTETIX\\\\NPSpeed\\\\PowerSavingMode' AND ValueName='WorkModelType'";
                // Each backslash in the key path is written as four in C# source, which gives the
                // doubled backslash WQL needs inside a quoted string. The watcher raises
                // RegChangedHandleEvent when the WorkModelType value changes.
                _ecomode_watcher = new ManagementEventWatcher(new WqlEventQuery(type_query));
                _ecomode_watcher.EventArrived += new EventArrivedEventHandler(RegChangedHandleEvent);
                _ecomode_watcher.Start();
                Logger.Log(LogSeverity.Info, "WatchData monitor power change event");

                //powerplan monitor
                string powerplan_query = "SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SYSTEM\\\\CurrentControlSet\\\\Control\\\\Power\\\\User\\\\PowerSchemes' AND ValueName='ActivePowerScheme'";
                // The second watcher fires when the system ActivePowerScheme value changes, that
                // is, when the active power plan is switched.
                _powerplan_watcher = new ManagementEventWatcher(new WqlEventQuery(powerplan_query));
                _powerplan_watcher.EventArrived += new EventArrivedEventHandler(PowerPlanChanged);
                _powerplan_watcher.Start();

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

                // The null checks let UnWatchData run before WatchData or run twice. Nulling the
                // fields lets a later WatchData create fresh watchers.
                if (_ecomode_watcher != null)
                {
                    // A new delegate for the same instance method compares equal to the one added,
                    // so this removes the subscription.
                    _ecomode_watcher.EventArrived -= new EventArrivedEventHandler(RegChangedHandleEvent);
                    _ecomode_watcher.Stop();
                    _ecomode_watcher.Dispose();
                    _ecomode_watcher = null;
                }
                if (_powerplan_watcher != null)
                {
                    _powerplan_watcher.EventArrived -= new EventArrivedEventHandler(PowerPlanChanged);
                    _powerplan_watcher.Stop();
                    _powerplan_watcher.Dispose();
                    _powerplan_watcher = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "UnWatchData has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "UnWatchData end");
        }
        /// <summary>
        /// Returns 0 when the PowerSavingMode subkey is missing, the value is absent or empty, or
        /// parsing fails. Int32.Parse throws on non-numeric text such as "abc", and the catch
        /// leaves ret_value at 0.
        /// </summary>
        public int ReadEcoMode()
        {
            Logger.Log(LogSeverity.Info, "ReadEcoMode begin");
            int ret_value = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "PowerSavingMode"))
                {
                    var ecomode = RegistryUtils.GetRegKeyValue(
                            Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode", "WorkModelType")?.ToString();
                    if (!string.IsNullOrEmpty(ecomode))
                    {
                        ret_value = Int32.Parse(ecomode);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "ReadEcoMode has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Info, String.Format("ReadEcoMode end, ecoMode: {0}", ret_value));
            return ret_value;
        }

        /// <summary>
        /// Reads the registry directly rather than the cached fields; any nonzero mode gives "on",
        /// and 0 gives "off".
        /// </summary>
        public string RealTimeValue()
        {
            if (ReadEcoMode() != 0) { return "on"; }
            else { return "off"; }
        }

        private void RegChangedHandleEvent(object sender, EventArrivedEventArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent begin");
                try
                {
                    // Blocks until the BlockDataUpdate wait handle is signalled. The lock is still
                    // held, so later events queue behind this one.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent, allow to update data");

                    // Restores the report fields to the last accepted state before comparing, so
                    // an earlier change that was never read through ECOMode is skipped over.
                    _report_ecomode = _old_ecomode;
                    _report_ecomode_name = _old_ecomode_name;

                    _new_ecomode = ReadEcoMode();
                    Logger.Log(LogSeverity.Info, String.Format("OnRegChangedHandleEvent(eco-mode), oldstate: {0}, newstate: {1}", _old_ecomode, _new_ecomode));

                    // Nothing else changes when the number is the same, for example when an event
                    // fires for a rewrite of an equal value.
                    if (_old_ecomode != _new_ecomode)
                    {
                        Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent StateChanged occured");
                        bool result = StateChanged(false);
                        Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent StateChanged result:" + result);
                        // When StateChanged(false) returns false, the new mode and current plan
                        // name are reported at once instead of after the next ECOMode read.
                        if (!result)
                        {
                            _report_ecomode = _new_ecomode;
                            _report_ecomode_name = CALTETIXDataCollectionLib.StateBatteryApp.GetCurrentPowerPlanName();
                        }
                        // The old fields and names advance whatever the StateChanged result, so
                        // the next event compares against this mode.
                        _old_ecomode = _new_ecomode;

                        _new_ecomode_name = CALTETIXDataCollectionLib.StateBatteryApp.GetCurrentPowerPlanName();
                        Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent(eco-mode-name), oldstate: " + _old_ecomode_name + ", newstate: " + _new_ecomode_name);
                        _old_ecomode_name = _new_ecomode_name;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogSeverity.Error, "OnRegChangedHandleEvent has exception: " + ex.Message);

                }
                Logger.Log(LogSeverity.Info, "OnRegChangedHandleEvent end");
            }
        }

        /// <summary>
        /// Updates the name fields only when both the freshly read mode and the report mode are 0.
        /// While eco mode is off, the reported label therefore follows the power plan. Otherwise
        /// plan switches are ignored here, and names are refreshed only by RegChangedHandleEvent.
        /// </summary>
        private void PowerPlanChanged(object sender, EventArrivedEventArgs e)
        {
            Logger.Log(LogSeverity.Info, "PowerPlanChanged begin");
            try
            {
                var active_power_plan = RegistryUtils.GetRegKeyValue(
                        Microsoft.Win32.RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes", "ActivePowerScheme")?.ToString();

                int new_ecomode_temp = ReadEcoMode();
                Logger.Log(LogSeverity.Info, String.Format("PowerPlanChanged new_ecomode_temp:{0},_report_ecomode:{1}", new_ecomode_temp, _report_ecomode));
                if (new_ecomode_temp==0&&_report_ecomode==0) 
                {
                    _new_ecomode_name = CALTETIXDataCollectionLib.StateBatteryApp.GetCurrentPowerPlanName();
                    Logger.Log(LogSeverity.Info, "PowerPlanChanged _old_ecomode_name:" + _old_ecomode_name+ ",_new_ecomode_name:"+ _new_ecomode_name);
                    _old_ecomode_name = _new_ecomode_name;
                    _report_ecomode_name = _old_ecomode_name;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "PowerPlanChanged has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Info, "PowerPlanChanged end");
        }
    }
}
