/*
 * Runs the install as a fixed sequence of steps, reporting each step before it acts, so steps that
 * do nothing here still report progress. Folders are copied from the temp folder with overwrite,
 * and plugin and add-in packages pass the subscription's applicability check first. The old
 * service's path is read from its registry entry before that service is unregistered. After the
 * new service is registered and the uninstall entry written, that path decides whether the old
 * folder is deleted.
 */
using System;
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.InstallerHelper.CaltetixInstall;
using Evritra.VantageService.InstallerHelper.Services;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using static Evritra.VantageService.InstallerHelper.Install.ProgressReport;

namespace Evritra.VantageService.InstallerHelper.Install
{
    /// <summary>
    /// Installs from the temp folder: "ImController" (with its subscription), the "Plugins" and
    /// "Addins" packages the subscription finds applicable, and the service from "SettingsService"
    /// into the install folder, with its service and uninstall entries.
    /// </summary>
    public static class Installer
    {
        private const string ServiceName = "SettingsService";
        /// <summary>
        /// Service registration key under HKLM; its ImagePath gives the installed service's
        /// executable.
        /// </summary>
        private const string ServiceRegPath = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
        private const string SvcUninstallRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1";
        /// <summary>
        /// Expanded once at type load; Install and Uninstall share it.
        /// </summary>
        private static readonly string ImControllerFolder = Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CALTETIX\ImController");

        public static void Install(string tempFolder, string installFolder, string instParam)
        {
            Logger.Info("Installer Install begin.");
            ReportProgress(SvcInstallSteps.InstallImc);
            CopyFolder(Path.Combine(tempFolder, "ImController"), ImControllerFolder);

            ReportProgress(SvcInstallSteps.InstallPlugin);
            CopyPackages(Path.Combine(tempFolder, "Plugins"), Path.Combine(ImControllerFolder, "Plugins"));

            ReportProgress(SvcInstallSteps.InstallAddin);
            CopyPackages(Path.Combine(tempFolder, "Addins"), CaltetixInstaller.AddinsFolder);

            ReportProgress(SvcInstallSteps.UnRegisterOldService);
            // Read before unregistering so the old folder can still be found; the quotes ImagePath
            // may carry are trimmed, and it is null when no service is installed.
            var oldServicePath = Device.Registry.QueryValue($@"HKLM\{ServiceRegPath}", "ImagePath")?.Trim('"');
            ServiceUtil.UnRegisterService(oldServicePath, ServiceName);

            ReportProgress(SvcInstallSteps.RegisterNewService);
            // The service files are copied before registration, so the executable is in place when
            // it is registered.
            CopyFolder(Path.Combine(tempFolder, ServiceName), installFolder);
            ServiceUtil.RegisterService(Path.Combine(installFolder, ServiceName + ".exe"), ServiceName);

            // The subscription came with the ImController; no service manager or task scheduler
            // runs here, so those steps only report.
            ReportProgress(SvcInstallSteps.UpdateSubscription);
            ReportProgress(SvcInstallSteps.StartService);

            ReportProgress(SvcInstallSteps.CreateUninstallEntry);
            // 32-bit view: on 64-bit Windows the entry lands under WOW6432Node.
            using (var local32View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var entry = local32View.CreateSubKey(SvcUninstallRegPath))
            {
                entry.SetValue("InstallLocation", installFolder);
                // DisplayVersion is derived from the install parameter string.
                entry.SetValue("DisplayVersion", RegistryService.GetRegistryValueFromParam(instParam));
            }

            ReportProgress(SvcInstallSteps.CreateScheduleTask);

            ReportProgress(SvcInstallSteps.CleanOldSvcFolder);
            // Deletes only when the old folder differs from the install folder, as full paths
            // ignoring case: an old C:\Svc\SettingsService.exe with install folder c:\svc keeps
            // the folder.
            if (!string.IsNullOrEmpty(oldServicePath) &&
                !Path.GetFullPath(Path.GetDirectoryName(oldServicePath)).Equals(Path.GetFullPath(installFolder), StringComparison.OrdinalIgnoreCase))
            {
                DirectoryUtil.TryDeleteDirectory(Path.GetDirectoryName(oldServicePath));
            }

            ReportProgress(SvcInstallSteps.Finished);
            Logger.Info("Installer Install end.");
        }

        /// <summary>
        /// Removes what Install put outside the service's own folders: the install folder and the
        /// ImController.
        /// </summary>
        public static void Uninstall(string tempFolder, string installFolder, string instParam)
        {
            Logger.Info("Installer Uninstall begin.");
            // An empty install folder is skipped; the ImController folder is removed in every
            // case.
            if (!string.IsNullOrEmpty(installFolder))
            {
                DirectoryUtil.TryDeleteDirectory(installFolder);
            }
            DirectoryUtil.TryDeleteDirectory(ImControllerFolder);
            Logger.Info("Installer Uninstall end.");
        }

        /// <summary>
        /// Copies each package folder whose name the subscription lists as applicable.
        /// </summary>
        private static void CopyPackages(string source, string target)
        {
            // A missing source folder installs nothing, without error.
            if (!Directory.Exists(source))
            {
                return;
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(folder);
                // Each folder name is looked up as a package, and the check decides from the
                // subscription's entry for it.
                if (SubscribedPackageManager.IsPackageApplicable(SubscriptionManager.GetInstance().GetPackage(name)))
                {
                    CopyFolder(folder, Path.Combine(target, name));
                }
                else
                {
                    Logger.Info("Package not applicable: " + name);
                }
            }
        }

        /// <summary>
        /// Files already in the target that the source lacks are kept.
        /// </summary>
        private static void CopyFolder(string source, string target)
        {
            if (!Directory.Exists(source))
            {
                return;
            }

            // Recursive copy: this level's files, then each subfolder; target folders are created
            // as needed.
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // true overwrites files of the same name.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }
    }
}
