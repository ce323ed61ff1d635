/*
 * Reads and writes SmartCharge state in the local-machine registry and sends dialog requests to
 * the user-session client. The Is* checks go through ReadInt, which reads a value as text and
 * parses it, falling back to a per-check default when the value is missing or not numeric.
 * TramsformUserModeToSetting merges the user-mode value into the stored JSON setting string and
 * writes it back through RegistryHelperEx. The active-time setters write string values under one
 * key. Registry errors are logged and swallowed, so callers get defaults rather than exceptions.
 */
using DataCollection;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartChargePlus.NetworkAnalyze;
using System;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartChargePlus.Helper
{
    /// <summary>
    /// The SmartCharge state in the registry, where 005's items read it, and the dialog request to
    /// the user-session client.
    /// </summary>
    public class SmartChargeHelper
    {
        private const string ACTIVE_TIME = "activeTime";
        private const string ACTIVE_TIME_OF_WEEK = "activeTimeOfWeek";

        /// <summary>
        /// Long battery mode is on while a power-saving lifetime is in effect (not negative).
        /// </summary>
        public static bool IsLongBatteryMode()
        {
            // A missing value reads as -1 and gives false, while 0 already counts as on.
            return ReadInt(Constants.POWERSAVINGMODE_REG_PATH, "EffectiveLifeTime", -1) >= 0;
        }

        public static bool IsBatteryReset()
        {
            // Only exactly 1 counts, so a missing value (default 0) or any other number means no
            // reset.
            return ReadInt(Constants.SMARTCHARGEEVENT_REG_PATH, "BatteryReset", 0) == 1;
        }

        public static bool IsSmartChargeOpenOpen()
        {
            return ReadInt(Constants.SMARTCHARGEEVENT_REG_PATH, Constants.SMARTCHARGEEVENT_OPEN_REG_VALUE_NAME, 0) == 1;
        }

        /// <summary>
        /// AutoModeSmartCharge 0 is the fixed-threshold (manual) mode; missing means automatic.
        /// </summary>
        public static bool IsSmartChargeManualSelect()
        {
            return ReadInt(Constants.SMARTCHARGEEVENT_REG_PATH, Constants.SMARTCHARGEEVENT_AUTOMODE_REG_VALUE_NAME, 1) == 0;
        }

        /// <summary>
        /// Asks the client of the active console session to show the dialog of the given type.
        /// </summary>
        public static string ShowSmartChargeDialog(string dialogName, string dialogType)
        {
            LogUtil.Logger.Info($"ShowSmartChargeDialog {dialogName} {dialogType}");
            var request = new Request { Contract = "SmartChargePlus", Command = dialogName, Payload = dialogType };
            // Whatever the client replies is returned as is.
            return ClientHelper.SendRequest(JsonConvert.SerializeObject(request));
        }

        /// <summary>
        /// Puts the current user mode into the SmartCharge setting, keeping its other fields.
        /// </summary>
        public static void TramsformUserModeToSetting()
        {
            try
            {
                // A missing value, or one not stored as a 32-bit number, fails the cast and gives
                // 0, which is then written as the mode.
                var userMode = RegistryHelperEx.GetMachineRegItemVal<int>(Constant.SMARTCHARGE_PATH + "\\" + Constant.USER_MODE, Constant.USER_MODE);
                var setting = RegistryHelperEx.GetMachineRegItemVal<string>(Constants.SMARTCHARGE_SETTING_REG_PATH, Constants.SMARTCHARGE_SETTING_REG_KEY_NAME);
                // A stored setting that is not a JSON object makes Parse throw, so the catch logs
                // it and nothing is written.
                var obj = string.IsNullOrEmpty(setting) ? new JObject() : JObject.Parse(setting);
                obj[Constant.USER_MODE] = userMode;
                // The key name serves as both sub key and value name, and Formatting.None keeps
                // the JSON on one line.
                RegistryHelperEx.SetMachineSmartChargeItemValEx(Constants.SMARTCHARGE_SETTING_REG_KEY_NAME, Constants.SMARTCHARGE_SETTING_REG_KEY_NAME, obj.ToString(Formatting.None), RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("TramsformUserModeToSetting Has An Exception: " + ex.Message);
            }
        }

        public static string GetActiveTime()
        {
            // Gives null when the key or value is missing.
            return RegistryHelperEx.GetMachineRegItemVal<string>(Constants.SMARTCHARGE_ACTIVETIME_REG_PATH, ACTIVE_TIME);
        }

        public static void SetActiveTimeOfDay(string activeTime)
        {
            SetActiveTime(ACTIVE_TIME, activeTime);
        }

        public static void SetActiveTimeOfWeek(string activeTime)
        {
            SetActiveTime(ACTIVE_TIME_OF_WEEK, activeTime);
        }

        private static void SetActiveTime(string name, string activeTime)
        {
            try
            {
                // Both active-time values share this key, and CreateSubKey creates it when it is
                // missing.
                using (var key = Registry.LocalMachine.CreateSubKey(Constants.SMARTCHARGE_ACTIVETIME_REG_PATH))
                {
                    key.SetValue(name, activeTime, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SetActiveTime Has An Exception: " + ex.Message);
            }
        }

        private static int ReadInt(string path, string name, int defaultValue)
        {
            var value = RegistryHelperEx.GetMachineRegItemVal<object>(path, name);
            // Reading as object accepts both DWORD and string values: a DWORD 1 and a string "1"
            // both give 1, while "abc" or a binary value gives defaultValue.
            return value != null && int.TryParse(value.ToString(), out var result) ? result : defaultValue;
        }
    }
}
