/*
 * Reads, once at start, the version of the installed package chosen by product type and serves it
 * unchanged through AppVersion. Initialize calls GetAppVersion after the base setup, and any
 * failure is logged and leaves the version as an empty string.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using System.Diagnostics;
using Logging;
using System.Collections.Generic;
using Windows.Management.Deployment;
using Windows.ApplicationModel;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;

namespace DataCollection.DataItems.Sku_sw
{
    /// <summary>
    /// Singleton that holds the version of the matching installed package, read once at Initialize.
    /// </summary>
    public class AppVersionData : DataBase
    {
        public static AppVersionData Instance { get; } = new AppVersionData();
        /// <summary>
        /// Stays empty until Initialize stores a found version. It is never refreshed afterwards.
        /// </summary>
        private string _report_app_version = string.Empty;

        /// <summary>
        /// The private constructor keeps Instance as the only object, and that static Instance
        /// property is what Addin looks up by reflection to collect its items.
        /// </summary>
        private AppVersionData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                // Runs only after base.Initialize returns. If the base throws, the version is
                // never read and stays empty.
                _report_app_version = GetAppVersion();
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

        /// <summary>
        /// Addin's Report lists this public instance property by reflection and sends it under the
        /// name "AppVersionData.AppVersion".
        /// </summary>
        public string AppVersion { get { return _report_app_version; } }

        private string GetAppVersion()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"GetAppVersion begin");
            string appVersion = string.Empty;
            // A failure while querying packages is caught below, so the method returns empty
            // rather than throwing into Initialize.
            try
            {
                var packageManager = new PackageManager();

                // Retrieve the Package Information
                IEnumerable<Package> allPackages = packageManager.FindPackages();
                // The product type chooses which package name is searched for; only the package
                // name is compared, not the full name.
                string packageName = ProductUtils.IsConsumer() ? "B3CD3740.LAVIE5.0" : "B3CD3740.PC3.0";
                foreach (var item in allPackages)
                {
                    // The first package with that name wins; if none matches, the version stays
                    // empty.
                    if (item.Id.Name == packageName)
                    {
                        var version = item.Id.Version;
                        // Gives four dotted parts, for example 5.0.12.0.
                        appVersion = string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetAppVersion has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Debug, $"GetAppVersion end, appVersion: {appVersion}");
            // Empty when no package name matched or the query failed.
            return appVersion;
        }
    }
}
