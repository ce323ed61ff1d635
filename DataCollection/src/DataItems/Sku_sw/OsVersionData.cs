/*
 * Captures the operating system version from SoftwareInfo.GetOSVersion once, during Initialize,
 * and serves that cached string through OsVersion afterwards. OsVersion stays empty before
 * Initialize, or when the lookup throws, because the exception is only logged.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using System.Diagnostics;
using Logging;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.SKU;

namespace DataCollection.DataItems.Sku_sw
{
    public class OsVersionData : DataBase
    {
        /// <summary>
        /// Single shared instance created with the type; the constructor is private.
        /// </summary>
        public static OsVersionData Instance { get; } = new OsVersionData();
        private string _report_os_version = string.Empty;

        private OsVersionData() { }
        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                // Read once here; later changes are not seen until Initialize runs again.
                _report_os_version = SoftwareInfo.GetOSVersion();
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

        public string OsVersion { get { return _report_os_version; } }
    }
}
