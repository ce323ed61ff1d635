/*
 * Reports the usage location as "outdoor", "base" or "uncertain", derived from the "idType" member
 * of a JSON document stored in a LocalMachine registry value. ReadUserLocation parses that value
 * on each call and falls back to "0" when the key, value or member is absent or parsing fails.
 * WatchData attaches a RegistryWatcher whose change event feeds
 * OnUserLocationRegistryKeyValueChanged, which re-reads the value and raises StateChanged when the
 * raw id differs. Old, new and report fields let one read after a change still return the previous
 * location.
 */
using Logging;
using System.Text.Json;
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Helper;
using System;
using CALTETIXDataCollectionLib.Utils;
using System.Collections.Generic;
using static CALTETIXDataCollectionLib.Helper.RegistryWatcher;
using DataCollection.DataItems.State_other1;
using PowerPredictLib.Processes;

namespace DataCollection.DataItems.State_overall
{
    public class UsageLocationData : DataBase
    {
        /// <summary>
        /// Created only by WatchData, and only if the registry key exists at that moment; otherwise
        /// null, and reset to null by UnWatchData.
        /// </summary>
        private RegistryWatcher _registry_watcher = null;
        /// <summary>
        /// These hold raw idType strings, not display text; they start as "0", the same fallback
        /// ReadUserLocation returns, and the getter maps them to text only when read.
        /// </summary>
        private string _old_user_location = "0";
        private string _new_user_location = "0";
        private string _report_user_location = "0";

        private static object _lock_object = new object();

        public static UsageLocationData Instance { get; } = new UsageLocationData();

        private UsageLocationData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
                _new_user_location = ReadUserLocation();
                _old_user_location = _new_user_location;
                //initialize _report_user_location with _old_user_location to make request result correct
                _report_user_location = _old_user_location;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + e.Message);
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
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Finialize has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "Finialize end");
        }

        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();
                // If the key is missing when watching starts, no watcher is created and later
                // registry changes are picked up only by RefreshData.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\Network", "network"))
                {
                    _registry_watcher = new RegistryWatcher(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\Network\" + "network");
                    // The handler is attached before Start so it is in place when the watcher
                    // begins raising events.
                    _registry_watcher.RegistryKeyValueChanged += OnUserLocationRegistryKeyValueChanged;
                    _registry_watcher.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "WatchData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "WatchData end");
        }

        public override void UnWatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "UnWatchData begin");
            try
            {
                base.UnWatchData();
                if (_registry_watcher != null)
                {
                    // Clearing the field lets a later WatchData create a fresh watcher and makes a
                    // repeated UnWatchData do nothing.
                    _registry_watcher.Dispose();
                    _registry_watcher = null;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "UnWatchData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "UnWatchData end");
        }

        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();
                _new_user_location = ReadUserLocation();
                _old_user_location = _new_user_location;
                //initialize _report_user_location with _old_user_location to make request result correct
                _report_user_location = _old_user_location;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        public String UsageLocation
        {
            get
            {
                String location = "uncertain";
                // The two Constants values map to "outdoor" and "base"; any other string,
                // including "0" unless it equals one of them, gives "uncertain".
                switch (_report_user_location)
                {
                    case Constants.USAGE_LOCATION_OUTDAY:
                        location = "outdoor";
                        break;
                    case Constants.USAGE_LOCATION_BASE:
                        location = "base";
                        break;
                    default:
                        location = "uncertain";
                        break;
                }
                // Advances the report to the latest value; after a change from id A to id B with
                // StateChanged returning true, the first read maps A and later reads map B.
                _report_user_location = _new_user_location;
                return location;
            }
        }

        private String ReadUserLocation()
        {
            Logger.Log(Logger.LogSeverity.Info, "ReadUserLocation begin");
            String userLocation = "0";
            try
            {
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\Network", "network"))
                {
                    // A null registry value becomes a null string through ?. and is skipped like
                    // an empty one.
                    String json_string = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\CALTETIX\NPSpeed\Network\" + "network", "network")?.ToString();
                    if (!String.IsNullOrEmpty(json_string))
                    {
                        // Values deserialize as JsonElement, whose ToString gives the bare text
                        // for strings and the raw JSON for numbers, so {"idType":2} and
                        // {"idType":"2"} both yield "2". Malformed JSON throws and is caught
                        // below, leaving "0".
                        var jsonObject = JsonSerializer.Deserialize<Dictionary<string, object>>(json_string);
                        foreach (String key in jsonObject.Keys)
                        {
                            // The key match ignores case; if several keys match, the one
                            // enumerated last wins.
                            if (String.Compare("idType", key, true) == 0)
                            {
                                userLocation = jsonObject[key].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "ReadUserLocation has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "ReadUserLocation end, userLocation: " + userLocation);
            return userLocation;
        }

        private void OnUserLocationRegistryKeyValueChanged(object sender, RegistryKeyValueChangedArgs e)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, "OnUserLocationRegistryKeyValueChanged begin");
                try
                {
                    // Waits for the settings helper's handle while holding the static lock,
                    // serializing registry callbacks behind it.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnUserLocationRegistryKeyValueChanged, allow to update data");

                    //assure the API return the correct(unupdate) value, ready to set the new value
                    _report_user_location = _old_user_location;

                    // The registry is re-read rather than taken from the event arguments, so only
                    // the stored value decides whether anything changed.
                    _new_user_location = ReadUserLocation();
                    Logger.Log(Logger.LogSeverity.Info, "OnUserLocationRegistryKeyValueChanged, oldstate: " + _old_user_location + ", newstate: " + _new_user_location);

                    if (_old_user_location != _new_user_location)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnUserLocationRegistryKeyValueChanged StateChanged occured");
                        bool result = StateChanged();
                        Logger.Log(Logger.LogSeverity.Info, string.Format("OnUserLocationRegistryKeyValueChanged StateChanged result:{0}", result));
                        // On false the report moves to the new id at once, so the next
                        // UsageLocation read already returns the new location.
                        if (result == false)
                        {
                            //ready to return the new value
                            _report_user_location = _new_user_location;
                        }
                        // Old changes only when the id differed; an event that leaves the value
                        // the same raises nothing.
                        _old_user_location = _new_user_location;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnUserLocationRegistryKeyValueChanged has exception: " + ex.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnUserLocationRegistryKeyValueChanged end");
            }
        }
    }
}
