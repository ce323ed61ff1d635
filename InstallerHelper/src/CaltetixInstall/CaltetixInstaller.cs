/*
 * Gives the add-in folder under the service's configuration root, where Installer copies add-in
 * packages, and removes it on uninstall, logging a failed delete instead of throwing.
 */
using System;
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.InstallerHelper.CaltetixInstall
{
    public class CaltetixInstaller
    {
        public static string AddinsFolder => Path.Combine(VantageConfigUtil.ServiceConfigRoot, "Addins");

        /// <summary>
        /// Removes the installed add-ins; the service and its other folders stay.
        /// </summary>
        public static void Uninstall()
        {
            Logger.Info("CaltetixInstaller Uninstall begin.");
            // A false result is logged; uninstall still ends normally.
            if (!DirectoryUtil.TryDeleteDirectory(AddinsFolder))
            {
                Logger.Error("CaltetixInstaller Uninstall failed to delete " + AddinsFolder);
            }
            Logger.Info("CaltetixInstaller Uninstall end.");
        }
    }
}
