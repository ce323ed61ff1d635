/*
 * Supplies two report values for the measurement: a version and a reason. The version starts at a
 * built-in default and can be overridden from an HKLM registry value when Initialize runs. The
 * reason is a fixed string. Both classes are singletons reached through Instance.
 * MeasurementVersion reflects the registry only after Initialize or a direct call to
 * RetriveMeasurementVersion.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using System.Diagnostics;
using Logging;
using CALTETIXDataCollectionLib;

namespace DataCollection.DataItems.Sku_sw
{
    public class MeasurementVersionData : DataBase
    {
        public static MeasurementVersionData Instance { get; } = new MeasurementVersionData();
        /// <summary>
        /// Default reported when the registry value is absent, empty or unreadable.
        /// </summary>
        private string measurement_version = "2.0.3";

        private MeasurementVersionData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                RetriveMeasurementVersion();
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
        public string MeasurementVersion { get { return measurement_version; } }

        /// <summary>
        /// Overwrites the stored version only when the registry value, turned into text with
        /// ToString, is non-empty. A missing value (null after the ?. call) or an exception keeps
        /// whatever was stored before, so repeated calls never clear it.
        /// </summary>
        public void RetriveMeasurementVersion()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"RetriveMeasurementVersion begin");
            try
            {
                string measurementVersion = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine,
                    @"SOFTWARE\CALTETIX\DataCollection", "measurement_version")?.ToString();
                Logger.Log(Logger.LogSeverity.Debug, $"RetriveMeasurementVersion get from registry: {measurementVersion}");
                if (!string.IsNullOrEmpty(measurementVersion))
                {
                    measurement_version = measurementVersion;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"RetriveMeasurementVersion has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"RetriveMeasurementVersion end: {measurement_version}");
        }
    }
    /// <summary>
    /// Has no Initialize override, so its value needs no setup; MeasurementReason always returns
    /// the same constant.
    /// </summary>
    public class MeasurementReasonData : DataBase
    {
        public static MeasurementReasonData Instance { get; } = new MeasurementReasonData();

        private MeasurementReasonData() { }

        public string MeasurementReason { get { return "product_ver2.0"; } }
    }
}
