/*
 * Removes the battery data folder kept under the settings app's package data during uninstall. It
 * joins the user's app-data path with the package-relative path from EnvironmentPath, switches it
 * from Roaming to Local and deletes the whole tree when present. Any failure is logged and
 * swallowed, so callers go on with their other uninstall steps.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Evritra.VantageService.InstallerHelper.Helper;
using Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace Evritra.VantageService.InstallerHelper.CaltetixInstall
{
    public class BatteryAIInstaller
    {
        public static void Uniinstall()
        {
            Logger.Info("BatteryAIInstaller Uniinstall begin.");
            try
            {
                // If the family name can't be read, the package segment is empty
                // ("\Packages\\LocalState\..."), which is no package's folder.
                var batteryAIDir = UserFolderHelper.GetAppDataPath() + EnvironmentPath.NECPCSettingsBatteryAIDir;
                batteryAIDir = batteryAIDir.Replace("Roaming", "Local");
                
                Logger.Info($"BatteryAIInstaller Uniinstall batteryAIDir:{batteryAIDir}.");
                if (Directory.Exists(batteryAIDir))
                {
                    // The recursive delete removes the folder with all its contents; a locked file
                    // throws, and the exception is only logged below.
                    Directory.Delete(batteryAIDir, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"BatteryAIInstaller Uniinstall, ErrMsg:{ex.Message}");
            }
        }
    }
}
