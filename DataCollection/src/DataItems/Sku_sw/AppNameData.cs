/*
 * Reads an application display name from a fixed Uninstall entry in the HKLM registry and keeps it
 * for reporting. Initialize calls GetAppName once and stores the result, and AppName returns that
 * stored copy. AppName is therefore empty until Initialize has run, and stays empty when the
 * lookup fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using System.Diagnostics;
using Logging;
using Windows.Management.Deployment;
using Windows.ApplicationModel;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;

namespace DataCollection.DataItems.Sku_sw
{
    public class AppNameData : DataBase
    {
        /// <summary>
        /// Single shared instance; the private constructor stops other code from creating more.
        /// </summary>
        public static AppNameData Instance { get; } = new AppNameData();
        private string _report_app_name = string.Empty;

        private AppNameData() { }
        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Initialize begin");
            try
            {
                base.Initialize();
                _report_app_name = GetAppName();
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

        public string AppName { get { return _report_app_name; } }
        /// <summary>
        /// Rereads the registry on every call and does not update the value behind AppName. Any
        /// failure, including a non-string registry value that breaks the cast, is logged and
        /// yields an empty string.
        /// </summary>
        public  string GetAppName()
        {
            Logger.Log(Logger.LogSeverity.Debug, $"GetAppName begin");
            string app_name = string.Empty;
            try
            {
                string displayname = (string)RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine,
                   "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{BDCD6BA7-FCB9-4B41-97FF-0EFABD6384B9}_is1",
                   "DisplayName");

                if (!string.IsNullOrEmpty(displayname))
                {
                    // Drops the last seven characters: a 20-character name keeps its first 13. A
                    // name shorter than seven characters makes Substring throw, and the catch
                    // turns that into an empty result.
                    app_name = displayname.Substring(0, displayname.Length - 7);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetAppName has exception: {e.Message}");
            }

            Logger.Log(Logger.LogSeverity.Debug, $"GetAppName end: {app_name}");
            return app_name;
        }
    }
}
