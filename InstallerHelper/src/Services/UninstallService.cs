/*
 * Carries out the full uninstall of the settings service. It stops the service, runs the add-in
 * uninstall, kills related processes, unregisters the service and runs the shared cleanup. It then
 * deletes the program and data folders, the uninstall registry entry and last the folder of this
 * executable. All steps share one try block, so the first exception skips every later step and is
 * only logged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Evritra.Vantage.SetupUtility.Cleanup;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Microsoft.Win32;
using static Evritra.VantageService.Utilities.LogUtil.Logger;
using Evritra.VantageService.InstallerHelper.CaltetixInstall;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.InstallerHelper.Services
{
    class UninstallService
    {
        private static readonly string SvcUninstallRegPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1";

        public void Uninstall()
        {
            Info("UninstallService begin to do uninstall");
            try
            {
                GetApplicationInstallPath()?.TrimEnd(Path.DirectorySeparatorChar);
                
                // Read while the service's registry entry still exists, before the service is
                // unregistered below.
                var servicePath = GetServicePath("SettingsService");
               
                ServiceUtil.StopService("SettingsService");
                Info("Service has been stopped.");
                // Waits three seconds after the stop request before the add-ins and processes are
                // removed.
                Thread.Sleep(3000);

                CaltetixInstaller.Uninstall();
                Info("Addin uninstall script has been called.");

                VantageInstallProcessHelper.TryKillAllVantageProcesses();
                Info("Vantage process has been killed.");

                ServiceUtil.UnRegisterService(servicePath, "SettingsService");
                Info("Vantage service has been unregistered.");
         
                CleanupManager.GetInstance().Cleanup();
                Info("Uninstall All done.");

                DirectoryUtil.TryDeleteDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                                                 @"\CALTETIX\SettingsService");
                Thread.Sleep(1000);

                string vantageFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                       @"\CALTETIX\Vantage";
                // Ownership is taken before the delete so this process can remove the secured data
                // folder.
                SystemSecureFolder.TakeOwnership(vantageFolder);
           
                DirectoryUtil.TryDeleteDirectory(vantageFolder);
                Thread.Sleep(1000);

                DeleteUninstallRegistryEntry();
                Thread.Sleep(1000);

                // Deletes the directory of the running assembly, which is why this comes last.
                DirectoryUtil.TryDeleteDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
            catch (Exception e)
            {
                Error("Exception while Uninstall, ErrMsg:" + e.Message);
            }
        }

        private string GetApplicationInstallPath()
        {
            return Device.Registry.QueryValue($@"HKLM\{SvcUninstallRegPath}", "InstallLocation");
        }

        private string GetServicePath(string serviceName)
        {
            var servicePath = string.Empty;
            try
            {
                servicePath = Device.Registry.QueryValue(
                    $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\{serviceName}", "ImagePath",true);
                // Removes the quotes around an ImagePath that contains spaces, leaving a plain
                // path; a failed query leaves the empty string.
                servicePath = servicePath?.Trim('"');
            }
            catch (Exception e)
            {
                Error("Exception while GetServicePath(" + serviceName + "), ErrMsg: " + e.Message);
            }

            return servicePath;
        }

        private void DeleteUninstallRegistryEntry()
        {
            try
            {
                // Opens the 32-bit view explicitly so the entry is found under WOW6432Node on
                // 64-bit Windows; DeleteSubKeyTree throws when the key is absent, and that is
                // logged.
                using (RegistryKey local32View =
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry32))
                {
                    local32View.DeleteSubKeyTree(SvcUninstallRegPath);
                }
            }
            catch (Exception e)
            {
                Error("Exception while DeleteUninstallRegistryEntry. ErrMsg: " + e.Message);
            }
        }
    }
}
