/*
 * Tracks the SmartStandby feature through HKLM registry values and turns them into one mode string
 * for reporting: unsupported, supported_off, auto_trained, auto_not_trained, manual_default or
 * manual_tuning. Initialize and RefreshData read every value, derive the mode and align the old,
 * new and report fields. WatchData attaches a registry watcher whose handler rereads the values,
 * compares them with the last seen ones and calls StateChanged when they differ. SmartStandyData
 * hands out the report value and then advances it to the latest mode, so a change can show the
 * earlier mode once before the current one.
 */
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Helper;
using System;
using System.Collections.Concurrent;
using CALTETIXDataCollectionLib.Utils;
using System.Diagnostics;
using Logging;
using CALTETIXDataCollectionLib;

namespace DataCollection.DataItems.State_battery_app
{
    public class SmartStandyModeData : DataBase
    {
        /// <summary>
        /// Single shared instance; all readers and the watcher callback work on its fields.
        /// </summary>
        public static SmartStandyModeData Instance { get; } = new SmartStandyModeData();
        /// <summary>
        /// Serializes the change handler so two registry notifications never update the fields at
        /// the same time; Initialize, RefreshData and the getter do not take this lock.
        /// </summary>
        private static object _lock_object = new object();
        /// <summary>
        /// 1 when the SmartStandby key exists, else 0; the other fields are refreshed only while
        /// this is nonzero.
        /// </summary>
        private int _smartstandby_support = 0;
        /// <summary>
        /// Each old/new pair holds the value seen at the last processed change and the value just
        /// read; the change handler compares the two halves to decide whether the state changed.
        /// </summary>
        private int _old_isenable = 0;
        private int _new_isenable = 0;
        private int _old_isautonomic = 0;
        private int _new_isautonomic = 0;
        private int _old_isautotrained = 0;
        private int _new_isautotrained = 0;
        /// <summary>
        /// Starts as tuning until the first read, which yields either default or tuning.
        /// </summary>
        private int _old_ismanualdefault = (int)SmartstandbyManualType.Ismanualdefault_tuning;
        private int _new_ismanualdefault = (int)SmartstandbyManualType.Ismanualdefault_tuning;
        /// <summary>
        /// _old is the mode derived at the end of the last update, _new is the latest derived mode,
        /// and _report is the value the getter returns next.
        /// </summary>
        private string _old_smartstandby_mode = string.Empty;
        private string _new_smartstandby_mode = string.Empty;
        private string _report_smartstandby_mode = string.Empty;
        /// <summary>
        /// Null until WatchData finds the key; UnWatchData disposes it and sets it back to null.
        /// </summary>
        private RegistryWatcher _registry_watcher = null;

        private SmartStandyModeData() { }

        /// <summary>
        /// Returns the pending report value and then replaces it with the latest derived mode, so
        /// each read after a change advances by one step. Example: the mode goes from supported_off
        /// to auto_trained while StateChanged returns true; the first read returns supported_off
        /// and the next returns auto_trained. When the feature is unsupported, the getter returns
        /// "unsupported" and leaves the fields alone.
        /// </summary>
        public string SmartStandyData
        {
            get
            {
                string smartstandy_data = string.Empty;
                try
                {
                    if (_smartstandby_support != 0)
                    {
                        smartstandy_data = _report_smartstandby_mode;
                        _report_smartstandby_mode = _new_smartstandby_mode;
                    }
                    else
                    {
                        smartstandy_data = "unsupported";
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"SmartStandyData Getter has exception: {ex.Message}");
                }
                return smartstandy_data;
            }
        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                _smartstandby_support = ReadSmartStandbySupport();
                // Reads each value once and copies it into both halves of its pair, so the first
                // registry event compares against these startup values. The order matters:
                // GetSmartStandyDataImpl derives the mode from the _new fields just filled.
                if (_smartstandby_support != 0)
                {
                    _new_isenable = ReadSmartStandbyIsEnable();
                    _old_isenable = _new_isenable;
                    _new_isautonomic = ReadSmartStandbyIsAutonomic();
                    _old_isautonomic = _new_isautonomic;
                    _new_isautotrained = ReadSmartStandbyIsAutoTrained();
                    _old_isautotrained = _new_isautotrained;
                    _new_ismanualdefault = ReadSmartStandbyIsManualDefault();
                    _old_ismanualdefault = _new_ismanualdefault;
                    _new_smartstandby_mode = GetSmartStandyDataImpl();
                    _old_smartstandby_mode = _new_smartstandby_mode;
                    // The report starts at the current mode, so the first getter call returns it
                    // without an extra step.
                    _report_smartstandby_mode = _old_smartstandby_mode;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize end");
        }
        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Finialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"Finialize end");
        }
        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"WatchData begin");
            try
            {
                base.WatchData();
                // The watcher is created only if the key exists at this moment; if the key appears
                // later, no change events arrive until WatchData runs again.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby"))
                {
                    _registry_watcher = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby");
                    _registry_watcher.RegistryKeyValueChanged += OnSmartStandbyRegistryKeyValueChanged;
                    _registry_watcher.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"WatchData has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"WatchData end");
        }
        public override void UnWatchData()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"UnWatchData begin");
            try
            {
                base.UnWatchData();
                // The ?. makes this a no-op when no watcher was created, and clearing the field
                // makes a second call do nothing.
                _registry_watcher?.Dispose();
                _registry_watcher = null;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"UnWatchData has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"UnWatchData end");
        }
        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"RefreshData begin");
            try
            {
                base.RefreshData();
                // Repeats the Initialize sequence: every pair and the report value are
                // resynchronized with the registry, discarding any mode still waiting to be
                // reported. Support is not reread here, so it keeps the value set by Initialize or
                // by the last change event.
                if (_smartstandby_support != 0)
                {
                    _new_isenable = ReadSmartStandbyIsEnable();
                    _old_isenable = _new_isenable;
                    _new_isautonomic = ReadSmartStandbyIsAutonomic();
                    _old_isautonomic = _new_isautonomic;
                    _new_isautotrained = ReadSmartStandbyIsAutoTrained();
                    _old_isautotrained = _new_isautotrained;
                    _new_ismanualdefault = ReadSmartStandbyIsManualDefault();
                    _old_ismanualdefault = _new_ismanualdefault;
                    _new_smartstandby_mode = GetSmartStandyDataImpl();
                    _old_smartstandby_mode = _new_smartstandby_mode;
                    _report_smartstandby_mode = _old_smartstandby_mode;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"RefreshData has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"RefreshData end");
        }
        private int ReadSmartStandbySupport()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbySupport begin");
            int smartStandbySupport = 0;
            try
            {
                // Presence of the SmartStandby key alone decides support, without checking its
                // values; an exception yields 0.
                smartStandbySupport = (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby")) ? 1 : 0;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartStandbySupport has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbySupport end, smartStandbySupport: {smartStandbySupport}");
            return smartStandbySupport;

        }
        private int ReadSmartStandbyIsAutonomic()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsAutonomic begin");
            int isAutonomic = 0;
            try
            {
                // Each reader repeats the existence check so it returns its default when the key
                // is missing. A value that int.Parse rejects throws, is logged, and gives 0.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby"))
                {
                    string smartStandbyIsAutonomic = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "IsAutonomic")?.ToString();
                    if (!string.IsNullOrEmpty(smartStandbyIsAutonomic))
                    {
                        isAutonomic = int.Parse(smartStandbyIsAutonomic);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartStandbyIsAutonomic has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsAutonomic end, isAutonomic: {isAutonomic}");
            return isAutonomic;
        }
        private int ReadSmartStandbyIsEnable()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsEnable begin");
            int isEnable = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby"))
                {
                    string smartStandbyIsEnabled = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "IsEnabled")?.ToString();
                    if (!string.IsNullOrEmpty(smartStandbyIsEnabled))
                    {
                        isEnable = int.Parse(smartStandbyIsEnabled);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartStandbyIsEnable has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsEnable end, isEnable: {isEnable}");
            return isEnable;
        }
        private int ReadSmartStandbyIsAutoTrained()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsAutoTrained begin");
            int isAutoTrained = 0;
            try
            {
                // Trained means the Autonomic subkey has a non-empty SmartActiveHours value; its
                // content is not parsed.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby"))
                {
                    string smartStandbyActiveHours = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby\Autonomic", "SmartActiveHours")?.ToString();
                    isAutoTrained = (!string.IsNullOrEmpty(smartStandbyActiveHours)) ? 1 : 0;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartStandbyIsAutoTrained has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsAutoTrained end, isAutoTrained: {isAutoTrained}");
            return isAutoTrained;
        }
        private int ReadSmartStandbyIsManualDefault()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsManualDefault begin");
            int isManualDefault = (int)SmartstandbyManualType.Ismanualdefault_default;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra", "SmartStandby"))
                {
                    string smartStandbyActiveTimeStart = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "ActiveTimeStart")?.ToString();
                    string smartStandbyActiveTimeEnd = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "ActiveTimeEnd")?.ToString();
                    string smartStandbyDayOfWeekOff = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "DayOfWeekOff")?.ToString();
                    int dayOfWeekOff = 0;

                    if (!string.IsNullOrEmpty(smartStandbyDayOfWeekOff))
                    {
                        dayOfWeekOff = int.Parse(smartStandbyDayOfWeekOff);
                    }
                    // Reports default only when all three values match the listed ones. Any
                    // difference gives tuning, including a missing start or end value, because
                    // null is unequal to the string. Example: start "07:00" with end "22:00" gives
                    // tuning. If the key is missing or DayOfWeekOff fails to parse, the initial
                    // default is returned.
                    if (smartStandbyActiveTimeStart != "07:00"
                        || smartStandbyActiveTimeEnd != "23:00"
                        || dayOfWeekOff != 130)
                    {
                        isManualDefault = (int)SmartstandbyManualType.Ismanualdefault_tuning;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartStandbyIsManualDefault has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"ReadSmartStandbyIsManualDefault end, isManualDefault: {isManualDefault}");
            return isManualDefault;
        }
        private string GetSmartStandyDataImpl()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"GetSmartStandyDataImpl begin");
            string smartstandy_data = string.Empty;
            try
            {
                // Derives the mode from _smartstandby_support and the _new_* fields, so callers
                // must read the registry into those fields first. When the feature is supported
                // and enabled, nonzero autonomic splits on trained, and zero autonomic splits on
                // the manual type. For the values the readers return, exactly one of the four
                // checks matches. Example: enabled 1, autonomic 1, trained 0 gives
                // auto_not_trained.
                if (_smartstandby_support == 0)
                {
                    smartstandy_data = "unsupported";
                }
                else if (_new_isenable == 0)
                {
                    smartstandy_data = "supported_off";
                }
                else
                {
                    if (_new_isautonomic != 0 && _new_isautotrained != 0)
                    {
                        smartstandy_data = "auto_trained";
                    }
                    if (_new_isautonomic != 0 && _new_isautotrained == 0)
                    {
                        smartstandy_data = "auto_not_trained";
                    }
                    if (_new_isautonomic == 0 && _new_ismanualdefault == (int)SmartstandbyManualType.Ismanualdefault_default)
                    {
                        smartstandy_data = "manual_default";
                    }
                    if (_new_isautonomic == 0 && _new_ismanualdefault == (int)SmartstandbyManualType.Ismanualdefault_tuning)
                    {
                        smartstandy_data = "manual_tuning";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetSmartStandyDataImpl has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"GetSmartStandyDataImpl end, isAutoTrained: {smartstandy_data}");
            return smartstandy_data;
        }

        private void OnSmartStandbyRegistryKeyValueChanged(object sender, RegistryWatcher.RegistryKeyValueChangedArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged begin");
                try
                {
                    // Waits on SettingsDataHelper.BlockDataUpdate before reading anything, while
                    // still holding the lock, so later notifications queue behind this one.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged, allow to update data");

                    _smartstandby_support = ReadSmartStandbySupport();
                    // Returning here leaves every other field, including the report value, as it
                    // was.
                    if (_smartstandby_support == 0)
                    {
                        Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged smartstandby not support, return");
                        return;
                    }
                    // Resets the report to the mode derived at the end of the previous update,
                    // replacing any value the getter has not yet read.
                    _report_smartstandby_mode = _old_smartstandby_mode;

                    // Only the _new half of each pair is read; the _old half still holds the last
                    // processed state for the comparison.
                    _new_isenable = ReadSmartStandbyIsEnable();
                    _new_isautonomic = ReadSmartStandbyIsAutonomic();
                    _new_isautotrained = ReadSmartStandbyIsAutoTrained();
                    _new_ismanualdefault = ReadSmartStandbyIsManualDefault();

                    Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged(isenable), oldstate: {_old_isenable}, newstate: {_new_isenable}");
                    Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged(isautonomic), oldstate: {_old_isautonomic}, newstate: {_new_isautonomic}");
                    Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged(isautotrained), oldstate: {_old_isautotrained}, newstate: {_new_isautotrained}");
                    Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged(ismanualdefault), oldstate: {_old_ismanualdefault}, newstate: {_new_ismanualdefault}");

                    // When StateChanged(false) returns false, the report takes the new mode at
                    // once. When it returns true, the report keeps the earlier mode, so the getter
                    // returns that mode once. The old halves are copied only in this branch; when
                    // nothing differs they already match.
                    if (_old_isenable != _new_isenable || _old_isautonomic != _new_isautonomic || _old_isautotrained != _new_isautotrained || _old_ismanualdefault != _new_ismanualdefault)
                    {
                        Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged StateChanged occured");
                        var result = StateChanged(false);
                        Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged StateChanged result:{result}");
                        if (!result)
                        {
                            _report_smartstandby_mode = GetSmartStandyDataImpl();
                        }
                        _old_isenable = _new_isenable;
                        _old_isautonomic = _new_isautonomic;
                        _old_isautotrained = _new_isautotrained;
                        _old_ismanualdefault = _new_ismanualdefault;
                    }
                    // Runs on every event, changed or not, so the _new and _old modes match the
                    // registry values just read.
                    _new_smartstandby_mode = GetSmartStandyDataImpl();
                    _old_smartstandby_mode = _new_smartstandby_mode;
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"OnSmartStandbyRegistryKeyValueChanged has exception: {ex.Message}");
                }
                Logger.Log(Logger.LogSeverity.Debug, $"OnSmartStandbyRegistryKeyValueChanged end");
            }
        }
    }
}
