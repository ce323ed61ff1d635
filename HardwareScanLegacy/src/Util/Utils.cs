/*
 * Small shared helpers: the plugin version from assembly metadata, line-break stripping, debug
 * logging of stack traces, power status, JSON payload checks, the module ids kept for
 * compatibility, and translation keys for results and pre-scan messages.
 */
using System;
using System.Collections.Generic;
using Evritra.Devices;
using Newtonsoft.Json;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.HardwareScanLegacy.Modules.Util
{
    public static class PluginInfoUtils
    {
        /// <summary>
        /// Four-part form from Version.ToString.
        /// </summary>
        public static string GetPluginVersion() => typeof(PluginInfoUtils).Assembly.GetName().Version.ToString();
    }

    public static class StringUtils
    {
        /// <summary>
        /// Removes every CR and LF, joining lines without a space; null stays null.
        /// </summary>
        public static string TrimLineBreak(string text) => text?.Replace("\r", "").Replace("\n", "");
    }

    public static class LoggerUtils
    {
        public static void LogStackTraceIfDebug(Exception ex)
        {
            // Only the stack trace is logged, at Debug level, without the message.
            LogUtil.Logger.Log(LogUtil.Logger.Level.Debug, ex.StackTrace);
        }
    }

    /// <summary>
    /// The battery power status, from the battery stand-in.
    /// </summary>
    public static class PowerStatusUtils
    {
        /// <summary>
        /// Only an Offline line status counts as running on battery.
        /// </summary>
        public static bool IsRunningOnBattery => PowerStatus.PowerLineStatus == PowerLineStatus.Offline;

        /// <summary>
        /// BatteryLifePercent is read as a fraction: 0.456 gives 45.6, rounded to 46.
        /// </summary>
        public static int BatteryChargePercentage => (int)Math.Round(PowerStatus.BatteryLifePercent * 100);
    }

    public static class PayloadValidation
    {
        /// <summary>
        /// Throws when the payload is not a T: not JSON, a member T lacks, a required member
        /// missing, or a value of the wrong type.
        /// </summary>
        public static void ThrowIfNotValid<T>(string payload)
        {
            // The result is discarded, so the call serves only to throw.
            JsonConvert.DeserializeObject<T>(payload ?? "", new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error,
            });
        }
    }
}

namespace Evritra.Vantage.HardwareScanLegacy.Utils
{
    public static class Constants
    {
        /// <summary>
        /// Module ids matching the ModuleId values of the cpu, memory, motherboard, pci_express,
        /// storage and wireless modules.
        /// </summary>
        public static readonly List<string> VantageModulesForCompatibilitySupport = new List<string>
        {
            "cpu", "memory", "motherboard", "pci_express", "storage", "wireless",
        };
    }
}

namespace Evritra.Vantage.HardwareScanLegacy.Resources
{
    /// <summary>
    /// Keys for translated text, not the text itself.
    /// </summary>
    public static class TranslationToken
    {
        public const string DO_NOT_USE_CPU = "hardwareScan.preScan.doNotUseCpu";
        public const string CONNECT_POWER = "hardwareScan.preScan.connectPower";
        public const string GROUP_RESULT_SUCCESS = "hardwareScan.groupResult.success";
        public const string GROUP_RESULT_FAIL = "hardwareScan.groupResult.fail";
        public const string FINAL_RESULT_CODE_SUCCESS = "hardwareScan.finalResult.success";
        public const string FINAL_RESULT_CODE_FAIL = "hardwareScan.finalResult.fail";
        public const string TEST_RESULT_NA = "hardwareScan.testResult.na";
    }
}
