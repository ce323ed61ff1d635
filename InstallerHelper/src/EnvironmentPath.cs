/*
 * Builds the package-relative path of the settings app's battery data folder. It reads the app
 * user model ID from the 64-bit HKLM registry view, cuts it down to the package family name and
 * caches that in a static field. The path properties concatenate onto the cached name, so an
 * unreadable ID leaves an empty family segment.
 */
using System;
using Microsoft.Win32;

namespace Evritra.VantageService.InstallerHelper
{
    public class EnvironmentPath
    {

        public static string NECPCSettingPackageFamilyName
        {
            get
            {
                // Only a non-empty cached value skips the lookup, so a missing key or value is
                // looked up again on every access.
                if (string.IsNullOrEmpty(_caltetixPCSettingPackageFamilyName))
                {
                    RegistryKey key = null;

                    try
                    {
                        RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        key = localMachineKey.OpenSubKey("SOFTWARE\\CALTETIX\\NECPC Settings");
                        if (key != null)
                        {
                            var appid = (string)key.GetValue("LESAppUserModelId");
                            if (!string.IsNullOrEmpty(appid))
                            {
                                // Keeps the text before the last '!', e.g. Pkg_abc!App gives
                                // Pkg_abc; an ID without '!' makes LastIndexOf return -1 and
                                // Substring throw, which the catch turns into an empty name.
                                _caltetixPCSettingPackageFamilyName = appid.Substring(0, appid.LastIndexOf('!'));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        _caltetixPCSettingPackageFamilyName = "";
                    }
                    finally
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                }
                return _caltetixPCSettingPackageFamilyName;
            }
        }

        public static string NECPCSettingsPackageName => "\\Packages\\" + NECPCSettingPackageFamilyName;
        public static string NECPCSettingsBatteryAIDir => NECPCSettingsPackageName + "\\LocalState\\NECPCSettingsData\\BatteryAI";


        private static string _caltetixPCSettingPackageFamilyName = "";
    }
}
