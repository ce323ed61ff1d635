/*
 * Turns several registry values into one smart-charge mode string, such as "unsupported",
 * "supported_off", "manual_default", "auto_not_trained" or "auto_profile2_night", and raises a
 * state change when that state moves. Initialize and RefreshData read every value into paired
 * _new_/_old_ fields and run GetSmartChargeModeImpl. WatchData attaches three registry watchers
 * that all feed OnSmartChargeRegistryKeyValueChanged. That handler rereads the values, compares
 * each pair, calls StateChanged(false) on any difference and then copies new into old. The
 * SmartChargeMode getter hands out _report_smartcharge_mode, which the handler sets so that a
 * reader can see the previous mode first and the current mode on the next read.
 */
using Logging;
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using SettingsData;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DataCollection.DataItems.State_battery_app
{
    public class SmartChargeModeData : DataBase
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so every caller reads and watches
        /// the same field set.
        /// </summary>
        public static SmartChargeModeData Instance { get; } = new SmartChargeModeData();

        /// <summary>
        /// Returns the pending report value and then advances it to the current mode. Example:
        /// after the handler detects a move from "auto_profile1" to "supported_off" and
        /// StateChanged returns true, the first read gives "auto_profile1" and the second gives
        /// "supported_off".
        /// </summary>
        public string SmartChargeMode 
        {
            get
            {
                string retVal = String.Empty;
                // When support is 0 the report fields are left untouched and every read gives
                // "unsupported".
                if (_smartcharge_support != 0 )
                {
                    retVal = _report_smartcharge_mode;
                    _report_smartcharge_mode = _new_smartcharge_mode;
                }
                else
                {
                    retVal = "unsupported";
                }
                return retVal;
            }
        }

        /// <summary>
        /// Derives the mode only from the _new_ fields, so every Read* call that fills them must
        /// run before this. The checks go in a fixed priority order: support, then SmartChargeOpen,
        /// then AutoModeSmartCharge (0 means fixed threshold), then the trained auto profile. If an
        /// exception is thrown, the value set so far is returned, which may be an empty string.
        /// </summary>
        public string GetSmartChargeModeImpl()
        {
            Logger.Log(Logger.LogSeverity.Informational, "GetSmartChargeModeImpl begin");
            string retVal = String.Empty;
            try
            {
                Logger.Log(Logger.LogSeverity.Informational, $"GetSmartChargeModeImpl _smartcharge_support：{_smartcharge_support}");
                Logger.Log(Logger.LogSeverity.Informational, $"GetSmartChargeModeImpl(_new_smartcharge_off), oldstate: {_old_smartcharge_off}, newstate: {_new_smartcharge_off}");
                Logger.Log(Logger.LogSeverity.Informational, $"GetSmartChargeModeImpl(_new_mode_select), oldstate: {_old_mode_select}, newstate: {_new_mode_select}");
                Logger.Log(Logger.LogSeverity.Informational, $"GetSmartChargeModeImpl(_new_smartcharge_automode), oldstate: {_old_smartcharge_automode}, newstate: {_new_smartcharge_automode}");
                if (_smartcharge_support == 0)
                {
                    retVal = "unsupported";
                }
                else if (_new_smartcharge_off == 0)
                {
                    retVal = "supported_off";
                }
                else if (_new_mode_select == 0)//manual
                {
                    // Manual mode is split into default and tuned by comparing the battery's
                    // charge thresholds with 75 and 80.
                    retVal = FixModeCheckThreshold();
                }
                else if (_new_smartcharge_automode == 0)
                {
                    retVal = "auto_not_trained";
                }
                else
                {
                    // The reversed flag only adds a "_night" suffix to the profile name. Example:
                    // automode equal to Constants.SMARTCHARGE_AUTOPROFILE2 with the flag set gives
                    // "auto_profile2_night".
                    bool modeReversed = IsModeReversed();
                    switch (_new_smartcharge_automode)
                    {
                        case Constants.SMARTCHARGE_AUTOPROFILE1:
                            retVal = modeReversed ? "auto_profile1_night" : "auto_profile1";
                            break;
                        case Constants.SMARTCHARGE_AUTOPROFILE2:
                            retVal = modeReversed ? "auto_profile2_night" : "auto_profile2";
                            break;
                        case Constants.SMARTCHARGE_AUTOPROFILE3:
                            retVal = modeReversed ? "auto_profile3_night" : "auto_profile3";
                            break;
                        case Constants.SMARTCHARGE_AUTOPROFILE4:
                            retVal = modeReversed ? "auto_profile4_night" : "auto_profile4";
                            break;
                        default:
                            break;
                    }
                    // Low usage overrides whichever profile name was picked above, but it keeps
                    // the night suffix.
                    if (IsLowUsage())
                    {
                        retVal = modeReversed ? "auto_low_usage_night" : "auto_low_usage";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetSmartChargeModeImpl has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, $"GetSmartChargeModeImpl end, smartChargeModeData: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Each _old_/_new_ pair holds the last value already acted on and the value just read; the
        /// handler compares these pairs to detect a change. The starting values match the Read*
        /// defaults used when a value is absent.
        /// </summary>
        int _old_mode_select = 1;
        int _new_mode_select = 1;
        /// <summary>
        /// The manual flag from the "setting" JSON. Only the change check uses it; the mode string
        /// does not depend on it.
        /// </summary>
        int _old_smartcharge_automode_select = 0;
        int _new_smartcharge_automode_select = 0;
        int _old_smartcharge_automode = 0;
        int _new_smartcharge_automode = 0;
        /// <summary>
        /// -1 matches ReadSmartChargeManualMode's result when no "type" could be read.
        /// </summary>
        int _old_smartcharge_manualmode = -1;
        int _new_smartcharge_manualmode = -1;
        int _smartcharge_support = 0;
        int _old_smartcharge_off = 0; 
        int _new_smartcharge_off = 0;
        string _old_smartcharge_mode = String.Empty;
        string _new_smartcharge_mode = String.Empty;
        /// <summary>
        /// Value the SmartChargeMode getter returns next; it lags _new_smartcharge_mode by one read
        /// after a reported change.
        /// </summary>
        string _report_smartcharge_mode = String.Empty;


        /// <summary>
        /// Created only in WatchData and only when the key exists, so any of these can still be
        /// null when UnWatchData runs.
        /// </summary>
        RegistryWatcher _registry_watcher_smartcharge = null;
        RegistryWatcher _registry_watcher_smartchargeevent = null;
        RegistryWatcher _registry_watcher_threshold = null;
        /// <summary>
        /// Serializes the watcher callbacks, because all three watchers share the same handler and
        /// fields.
        /// </summary>
        static private object _lock_object = new object(); 
        private SmartChargeModeData() { }

        /// <summary>
        /// Seeds both halves of every pair with the same reading, so the first registry event
        /// compares against real values rather than the field defaults. When support is 0, all
        /// fields keep their defaults.
        /// </summary>
        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Informational, "Initialize begin");
            try
            {
                base.Initialize();

                _smartcharge_support = ReadSmartChargeSupport();
                if (_smartcharge_support != 0 )
                {
                    _new_smartcharge_off = ReadSmartChargeIsEnable();
                    _old_smartcharge_off = _new_smartcharge_off;
                    _new_mode_select = ReadSmartChargeIsModeSelect();
                    _old_mode_select = _new_mode_select;
                    _new_smartcharge_automode_select = ReadSmartChargeAutoModeSelect();
                    _old_smartcharge_automode_select = _new_smartcharge_automode_select;
                    _new_smartcharge_automode = ReadSmartChargeAutoMode();
                    _old_smartcharge_automode = _new_smartcharge_automode;
                    _new_smartcharge_manualmode = ReadSmartChargeManualMode();
                    _old_smartcharge_manualmode = _new_smartcharge_manualmode;

                    _new_smartcharge_mode = GetSmartChargeModeImpl();
                    _old_smartcharge_mode = _new_smartcharge_mode;
                    // Report starts equal to the current mode, so the first getter call returns it
                    // directly.
                    _report_smartcharge_mode = _old_smartcharge_mode;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, "Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Informational, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Finialize has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, "Finialize end");
        }

        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Informational, "WatchData begin");
            try
            {
                base.WatchData();

                // Each watcher is attached only when its key exists. A key created later is not
                // watched until WatchData runs again.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "SmartCharge"))
                {
                    _registry_watcher_smartcharge = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge");
                    _registry_watcher_smartcharge.RegistryKeyValueChanged += OnSmartChargeRegistryKeyValueChanged;
                    _registry_watcher_smartcharge.Start();
                }

                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "SmartChargeEvent"))
                {
                    _registry_watcher_smartchargeevent = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent");
                    _registry_watcher_smartchargeevent.RegistryKeyValueChanged += OnSmartChargeRegistryKeyValueChanged;
                    _registry_watcher_smartchargeevent.Start();
                }    
                
                // Watches the per-battery key from which ReadChargeThresholds reads
                // ChargeStartPercentage and ChargeStopPercentage, so editing the thresholds can
                // switch the result between "manual_default" and "manual_tuning".
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data", "Battery1"))
                {
                    // The watched subkey is named by the "Barcode Number" stored under Battery1.
                    var batteryID = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data\Battery1", "Barcode Number")?.ToString();
                    _registry_watcher_threshold = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data\" + batteryID);
                    _registry_watcher_threshold.RegistryKeyValueChanged += OnSmartChargeRegistryKeyValueChanged;
                    _registry_watcher_threshold.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"WatchData has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, "WatchData end");
        }

        /// <summary>
        /// Disposes and clears each watcher so that a later WatchData can create fresh ones; the
        /// null-conditional calls cover watchers that were never created.
        /// </summary>
        public override void UnWatchData()
        {
            Logger.Log(Logger.LogSeverity.Informational, "UnWatchData begin");
            try
            {
                base.UnWatchData();

                _registry_watcher_smartcharge?.Dispose();
                _registry_watcher_smartcharge = null;
                _registry_watcher_smartchargeevent?.Dispose();
                _registry_watcher_smartchargeevent = null;
                _registry_watcher_threshold?.Dispose();
                _registry_watcher_threshold = null;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"UnWatchData has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, "UnWatchData end");
        }

        /// <summary>
        /// Same resync as Initialize, but it never calls StateChanged: old is set equal to new, so
        /// a difference read here is absorbed and not reported by the next event.
        /// </summary>
        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Informational, "RefreshData begin");
            try
            {
                base.RefreshData();
                if (_smartcharge_support != 0 )
                {
                    _new_smartcharge_off = ReadSmartChargeIsEnable();
                    _old_smartcharge_off = _new_smartcharge_off;
                    _new_mode_select = ReadSmartChargeIsModeSelect();
                    _old_mode_select = _new_mode_select;
                    _new_smartcharge_automode_select = ReadSmartChargeAutoModeSelect();
                    _old_smartcharge_automode_select = _new_smartcharge_automode_select;
                    _new_smartcharge_automode = ReadSmartChargeAutoMode();
                    _old_smartcharge_automode = _new_smartcharge_automode;
                    _new_smartcharge_manualmode = ReadSmartChargeManualMode();
                    _old_smartcharge_manualmode = _new_smartcharge_manualmode;

                    _new_smartcharge_mode = GetSmartChargeModeImpl();
                    _old_smartcharge_mode = _new_smartcharge_mode;
                    _report_smartcharge_mode = _old_smartcharge_mode;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"RefreshData has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, "RefreshData end");
        }

        /// <summary>
        /// Returns 1 when SmartChargeFunction's string form is anything other than "-1", including
        /// a null read. It returns 0 only when the value is "-1", when the SmartChargeEvent key is
        /// absent or when an exception is thrown.
        /// </summary>
        public int ReadSmartChargeSupport()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeSupport begin");
            int retVal = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "SmartChargeEvent"))
                {
                    retVal = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent", "SmartChargeFunction")?.ToString()  != "-1" ? 1 : 0;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeSupport has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeSupport end, smartChargeSupport: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Returns (start, stop) as percentages, defaulting to (75, 80). int.Parse throws on a null
        /// or non-numeric value, and the catch then keeps whatever has been assigned. Example: if
        /// start parses as 60 and stop fails, the result is (60, 80).
        /// </summary>
        private (int, int) ReadChargeThresholds()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadChargeThresholds begin");
            int chargeStartThreshold = 75;
            int chargeStopThreshold = 80;//default value
            try
            {
                // Without a Battery1 key the defaults are returned, so FixModeCheckThreshold
                // reports "manual_default".
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data", "Battery1"))
                {
                    var batteryID = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data\Battery1", "Barcode Number")?.ToString();
                    Logger.Log(Logger.LogSeverity.Informational, "ReadChargeThresholds Battery1: " + batteryID);
                    var thresholdStart = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data\" + batteryID, "ChargeStartPercentage")?.ToString();
                    var thresholdStop = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data\" + batteryID, "ChargeStopPercentage")?.ToString();
                    Logger.Log(Logger.LogSeverity.Informational, "ReadChargeThresholds ChargeStartPercentage: " + thresholdStart + ",$ChargeStopPercentage: " + thresholdStop);
                    chargeStartThreshold = int.Parse(thresholdStart);
                    chargeStopThreshold = int.Parse(thresholdStop);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadChargeThresholds has exception: {e.Message}");
            }

            return (chargeStartThreshold, chargeStopThreshold);
        }

        /// <summary>
        /// Reads SmartChargeOpen. An absent or empty value leaves 0, which GetSmartChargeModeImpl
        /// reports as "supported_off".
        /// </summary>
        private int ReadSmartChargeIsEnable()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeIsEnable begin");
            int retVal = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "SmartChargeEvent"))
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent", "SmartChargeOpen")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        retVal = int.Parse(mode);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeIsEnable has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeIsEnable end, isEnable: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Reads AutoModeSmartCharge. The default of 1 means an absent value takes the automatic
        /// branch, not the fixed-threshold one.
        /// </summary>
        private int ReadSmartChargeIsModeSelect()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeIsModeSelect begin");
            int retVal = 1;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "SmartChargeEvent"))
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent", "AutoModeSmartCharge")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        retVal = int.Parse(mode);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeIsModeSelect has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeIsModeSelect end, mode: {retVal}");
            return retVal;
        }

        /// <summary>
        /// The "setting" value is a JSON object. Each entry deserializes as a JsonElement, so a
        /// JSON true becomes "True" through ToString, and the case-insensitive compare accepts it.
        /// A missing "manual" entry throws KeyNotFoundException, which is caught, and 0 is
        /// returned.
        /// </summary>
        private int ReadSmartChargeAutoModeSelect()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeAutoModeSelect begin");
            int retVal = 0;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge", "setting"))
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\setting", "setting")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        Dictionary<string, object> dic = JsonSerializer.Deserialize<Dictionary<string, object>>(mode);
                        if (String.Compare(dic["manual"].ToString(), "true", true) == 0)
                        {
                            retVal = 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeAutoModeSelect has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeAutoModeSelect end, autoModeSelect: {retVal}");
            return retVal;
        }

        private int ReadSmartChargeAutoMode()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeAutoMode begin");
            int retVal = 0;
            try
            {
                // Defaults to 1, so an absent flag still lets userMode be read. Any other parsed
                // value, such as 0, skips that read and leaves 0.
                int isTemporaryModeEnough = 1;
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge", "userMode"))
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\userMode", "isTemporaryModeEnough")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        isTemporaryModeEnough = int.Parse(mode);
                    }
                }
                Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeAutoMode read isTemporaryModeEnough: {isTemporaryModeEnough}");
                if (isTemporaryModeEnough == 1)
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\userMode", "userMode")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        retVal = int.Parse(mode);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeAutoMode has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeAutoMode end, autoMode: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Reads the "type" entry of the same "setting" JSON. A JSON number 3 or a JSON string "3"
        /// both give "3" through JsonElement.ToString and parse to 3. Any failure leaves -1.
        /// </summary>
        private int ReadSmartChargeManualMode()
        {
            Logger.Log(Logger.LogSeverity.Informational, "ReadSmartChargeManualMode begin");
            int retVal = -1;
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge", "setting"))
                {
                    var configValue = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\setting", "setting")?.ToString();
                    if (!string.IsNullOrEmpty(configValue))
                    {
                        Dictionary<string, object> dic = JsonSerializer.Deserialize<Dictionary<string, object>>(configValue);

                        var mode = dic["type"]?.ToString();
                        if (!string.IsNullOrEmpty(mode))
                        {
                            retVal = int.Parse(mode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ReadSmartChargeManualMode has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"ReadSmartChargeManualMode end, manualMode: {retVal}");
            return retVal;
        }

        /// <summary>
        /// All three watchers end here; the lock makes concurrent events run one at a time over the
        /// shared fields.
        /// </summary>
        private void OnSmartChargeRegistryKeyValueChanged(object sender, RegistryWatcher.RegistryKeyValueChangedArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged begin");
                try
                {
                    // Waits on SettingsDataHelper.BlockDataUpdate while holding the lock, so other
                    // events queue behind this one until it is signaled.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged, allow to update data");

                    _smartcharge_support = ReadSmartChargeSupport();
                    // Leaves the _old_ fields untouched, so the comparison resumes from the last
                    // supported state once support returns.
                    if (_smartcharge_support == 0)
                    {
                        Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged smartcharge not support, return");
                        return;
                    }
                    // Makes the next getter read return the mode as it was before this event, in
                    // case a change is reported below.
                    _report_smartcharge_mode = _old_smartcharge_mode;
                    _new_smartcharge_off = ReadSmartChargeIsEnable();
                    _new_smartcharge_automode_select = ReadSmartChargeAutoModeSelect();
                    _new_smartcharge_automode = ReadSmartChargeAutoMode();
                    _new_smartcharge_manualmode = ReadSmartChargeManualMode();
                    // All _new_ fields must be filled before GetSmartChargeModeImpl, because it
                    // reads them and not the registry directly for these values.
                    _new_mode_select = ReadSmartChargeIsModeSelect();
                    _new_smartcharge_mode = GetSmartChargeModeImpl();

                    
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged(automode_select), oldstate: {_old_smartcharge_automode_select}, newstate: {_new_smartcharge_automode_select}");
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged(automode ), oldstate: {_old_smartcharge_automode}, newstate: {_new_smartcharge_automode}");
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged(manualmode), oldstate: {_old_smartcharge_manualmode}, newstate: {_new_smartcharge_manualmode}");
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged(mode_select), oldstate: {_old_mode_select}, newstate: {_new_mode_select}");
                    Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged(smartcharge_mode), oldstate: {_old_smartcharge_mode}, newstate: {_new_smartcharge_mode}");


                    // A difference in any single pair counts, so a raw value can trigger a report
                    // even when the derived mode string stays the same.
                    if (_old_smartcharge_off != _new_smartcharge_off ||
                        _old_smartcharge_automode_select != _new_smartcharge_automode_select ||
                        _old_smartcharge_automode != _new_smartcharge_automode ||
                        _old_smartcharge_manualmode != _new_smartcharge_manualmode ||
                        _old_mode_select != _new_mode_select ||
                        _old_smartcharge_mode != _new_smartcharge_mode)
                    {
                        Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged StateChanged occured");
                        // When StateChanged returns false, the report is moved to the new mode at
                        // once, so a getter read returns the current mode and not the previous
                        // one.
                        bool result = StateChanged(false);
                        Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged StateChanged result:{result}");
                        if (!result)
                        {
                            _report_smartcharge_mode = _new_smartcharge_mode;
                        }

                        // Old is copied from new only after a detected change; when nothing
                        // differs, the pairs are already equal.
                        _old_smartcharge_off = _new_smartcharge_off;
                        _old_smartcharge_automode_select = _new_smartcharge_automode_select;
                        _old_smartcharge_automode = _new_smartcharge_automode;
                        _old_smartcharge_manualmode = _new_smartcharge_manualmode;
                        _old_mode_select = _new_mode_select;
                        _old_smartcharge_mode = _new_smartcharge_mode;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"OnSmartChargeRegistryKeyValueChanged has exception: {ex.Message}");
                }
                Logger.Log(Logger.LogSeverity.Informational, $"OnSmartChargeRegistryKeyValueChanged end");
            }
        }

        //DWORD	    SmartChargeFunction	-1: No support,1: supportable
        //DWORD	    SmartChargeOpen	    0: disabled,1:enable
        //DWORD	    AutoModeSmartCharge	0,1; if 0 => fixed threshold
        private bool IsLowUsage()
        {
            // Reads lowUsage under the userMode key. Only a parsed value of exactly 1 gives true;
            // other numbers give false, and a non-numeric value throws, is logged and gives false.
            Logger.Log(Logger.LogSeverity.Informational, $"IsLowUsage begin");
            bool retVal = false;

            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge", "userMode"))
                {
                    var mode = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\userMode", "lowUsage")?.ToString();
                    if (!string.IsNullOrEmpty(mode))
                    {
                        retVal = int.Parse(mode) == 1 ? true : false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"IsLowUsage has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, $"IsLowUsage end, isLowUsage: {retVal}");
            return retVal;
        }

        /// <summary>
        /// The mode counts as reversed when stepType is 2 and reverseOfWeek is 1, or when stepType
        /// is 1 and reverse is 1. Each value starts at -1, so an absent one can never match.
        /// Example: stepType 1 with reverse 1 gives true, while stepType 2 with reverse 1 and
        /// reverseOfWeek 0 gives false.
        /// </summary>
        private bool IsModeReversed()
        {
            Logger.Log(Logger.LogSeverity.Informational, "IsModeReversed begin");
            bool retVal = false;

            try
            {
                int reverse = -1;
                int reverseOfWeek = -1;
                int stepType = -1;

                // Without an ActiveTime key, no value is read and the result stays false.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed", "ActiveTime"))
                {
                    var reverseVal = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ActiveTime", "reverse")?.ToString();
                    if (!string.IsNullOrEmpty(reverseVal))
                    {
                        reverse = int.Parse(reverseVal);
                    }

                    var reverseOfWeekVal = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ActiveTime", "reverseOfWeek")?.ToString();
                    if (!string.IsNullOrEmpty(reverseOfWeekVal))
                    {
                        reverseOfWeek = int.Parse(reverseOfWeekVal);
                    }

                    var stepTypeVal = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\ActiveTime", "stepType")?.ToString();
                    if (!string.IsNullOrEmpty(stepTypeVal))
                    {
                        stepType = int.Parse(stepTypeVal);
                    }

                    if (reverseOfWeek == 1 && stepType == 2)
                    {
                        retVal = true;
                    }

                    if (reverse == 1 && stepType == 1)
                    {
                        retVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"IsModeReversed has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Informational, $"IsModeReversed end, isModeReversed: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Only the exact pair (75, 80) counts as default. Because ReadChargeThresholds falls back
        /// to that pair, a missing or unreadable threshold also yields "manual_default", while a
        /// change to either bound, such as (75, 90), yields "manual_tuning".
        /// </summary>
        private string FixModeCheckThreshold()
        {
            Logger.Log(Logger.LogSeverity.Informational, $"FixModeCheckThreshold begin");
            string smartChargeModeData = String.Empty; //"manual_default" / "manual_tuning"
            try
            {
                var thresholds = ReadChargeThresholds();
                var chargeStart = thresholds.Item1;
                var chargeStop = thresholds.Item2;
                if (chargeStart == 75 && chargeStop == 80)
                {
                    smartChargeModeData = "manual_default";
                }
                else
                {
                    smartChargeModeData = "manual_tuning";
                }
                
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"FixModeCheckThreshold has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Informational, $"FixModeCheckThreshold end, smartChargeMode: {smartChargeModeData}");
            return smartChargeModeData;
        }
    }
}
