/*
 * Holds the polling duration for the data collection. It starts from a default of 30 and can be
 * replaced during Initialize by a number stored under the HKLM Coefficient registry key.
 * PollingDurationTime returns the current value, and RetrivePollingDurationTime can be called
 * again to reread it.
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
    public class PollingDurationTimeData : DataBase
    {
        public static PollingDurationTimeData Instance { get; } = new PollingDurationTimeData();
        /// <summary>
        /// Default kept when the registry value is missing or cannot be parsed; the code attaches
        /// no unit to it.
        /// </summary>
        private int polling_duration_time = 30;

        private PollingDurationTimeData() { }
        
        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                RetrivePollingDurationTime();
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
        public int PollingDurationTime {get {return polling_duration_time;}}

        /// <summary>
        /// Turns the registry value into text and parses it with int.Parse: "45" gives 45. Input
        /// such as "abc", or a number beyond the int range, throws; the exception is logged and the
        /// previous value stays. The parsed number is not range-checked, so "0" or "-5" is stored
        /// as is.
        /// </summary>
        public void RetrivePollingDurationTime()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"RetrivePollingDurationTime begin");
            try
            {
                string pollingDurationTime = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine,
                    @"SOFTWARE\CALTETIX\DataCollection\Coefficient", "l_polling_duration_time")?.ToString();
                if (!string.IsNullOrEmpty(pollingDurationTime))
                {
                    polling_duration_time = int.Parse(pollingDurationTime);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"RetrivePollingDurationTime has exception: {ex.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"RetrivePollingDurationTime end: {polling_duration_time}");
        }
    }
}
