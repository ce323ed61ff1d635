/*
 * Scans installed apps for the current user: it writes a JSON file listing startup shortcuts,
 * caches desktop and Store app lists, and then saves the combined list. The constructor starts an
 * hourly timer that rewrites the same startup JSON. Scan starts that write on the thread pool
 * without waiting for it, then blocks on the two cache tasks before calling AppListInfo.Save. The
 * timer is a static field shared with GetDesktopStartApp, which stops and disposes it on the first
 * failure.
 */
using Newtonsoft.Json;
using StartMenuScanner.StartMenuScanner;
using Logging;
using StartMenuScanner.StoreScanner;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using static Logging.Logger;

namespace StartMenuScanner.Entry
{
    public class StartMenuScanner
    {
        /// <summary>
        /// Static, so each new instance replaces the timer for the whole process.
        /// </summary>
        private static Timer timer;
        public StartMenuScanner()
        {
            // One hour is 3,600,000 milliseconds.
            timer = new Timer(TimeSpan.FromHours(1).TotalMilliseconds);
            timer.Elapsed += (sender, e) => GetDesktopStartApp();
            // With AutoReset set, Elapsed fires every hour until the timer is stopped, and the
            // handler runs on a thread-pool thread.
            timer.AutoReset = true;
            timer.Start();
        }
        public void Scan()
        {
            Logger.Log(LogSeverity.Info, "Current User: " + WindowsIdentity.GetCurrent()?.Name);
            try
            {
                //1.scan and save start app info
                Task.Run(() =>
                {
                    // This task is not awaited, so it may still be running when Save runs; its
                    // exceptions are caught inside GetDesktopStartApp.
                    GetDesktopStartApp();
                });

                Task t1 = DesktopAppMgr.Instanse.CacheAppList();
                Task t2 = StoreAppMgr.Instanse.CacheAppList();
                // If either task faults, WaitAll throws an AggregateException, the catch below
                // logs it, and Save is skipped.
                Task.WaitAll(t1, t2);

                AppListInfo.Save();
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "Scan Has An Exeption: " + e.Message);
            }
        }

        public void GetDesktopStartApp()
        {
            try
            {
                Logger.Log(LogSeverity.Info, "Timer on，enter GetDesktopStartApp()");
                string json = DesktopStartApp.GetAllStartApp();
                string autostartupPath = EnvironmentPath.NECPCSettingsBatteryAIDir + "\\autoStartUp.json";
                Logger.Log(LogSeverity.Info, "StartMenuScanner location to store exe json files: " + autostartupPath);
                // Each run overwrites the whole file with the latest JSON.
                File.WriteAllText(autostartupPath, json);
                Logger.Log(LogSeverity.Info, "Successfully generated exepaht file");
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "GetDesktopStartApp Has An Exeption: " + e.Message);
                // One failure, whether from the timer or from Scan, ends the hourly refresh for
                // the rest of the process.
                timer.Stop();
                timer.Dispose();
            }
        }
    }
}
