/*
 * Reads and writes values under HKLM for the installer. The product version is taken from the
 * install parameter string and written under MachineInfo only when no value is there yet.
 * IsOldVersion reports an old install only when none of three registry markers is present.
 */
using Microsoft.Win32;
using static Evritra.VantageService.Utilities.LogUtil.Logger;

using System;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class RegistryService 
    {
        public static string NPSpeed_Path = @"Software\CALTETIX\NPSpeed";
        public static string MACHINEINFO_PATH = @"Software\CALTETIX\MachineInfo";
        public static string COEFFCIENT_PATH = @"Software\CALTETIX\NPSpeed\PowerSavingMode\Coefficient";
        public static string OOBEComplete_Name = "OOBEComplete";
        public static string ProductVersion_Name = "ProductVersion";
        /// <summary>
        /// Splits on single spaces and takes the first token containing ProductVersion, returning
        /// the text after its first '='. For example, "A=1 ProductVersion=2.3 B" gives "2.3"; a
        /// matching token without '=' gets IndexOf -1, so the whole token comes back. No match
        /// returns an empty string.
        /// </summary>
        public static string GetRegistryValueFromParam(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                Info("GetRegistryValueFromParam input str is null");
                return string.Empty;
            }
            string[] tokens = str.Split(' ');
            string result = string.Empty;
            foreach (var item in tokens)
            {
                if (item.IndexOf(ProductVersion_Name) != -1)
                {
                    result = item.Substring(item.IndexOf('=') + 1);
                    Info("GetRegistryValueFromParam Found ProductVersion_Name: "+result);
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// An empty value returns true without writing. GetValue defaults to an empty string, so
        /// the write happens only when the value is missing or empty and never replaces a set one.
        /// The kind defaults to DWord, so text values need String, as Program passes.
        /// </summary>
        public static bool SetMachineSupportVersionItemVal(string key, string val, RegistryValueKind registryValueKind = RegistryValueKind.DWord)
        {
            try
            {
                if (string.IsNullOrEmpty(val))
                {
                    return true;
                }

                using (var baseKey = Registry.LocalMachine.CreateSubKey(MACHINEINFO_PATH))
                {
                    if (baseKey != null && string.IsNullOrEmpty(baseKey.GetValue(key, string.Empty).ToString()))
                    {
                        baseKey.SetValue(key, val, registryValueKind);
                    }
                }
            }
            catch (Exception ex)
            {
                Error($"Services.SetMachineSupportVersionItemVal Has An Exception. {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns default(T) when the key or value is missing; a stored value of another type
        /// makes the cast throw, which is logged and also yields default(T).
        /// </summary>
        public static T GetMachineRegItemVal<T>(string path, string key) 
        {
            var value = default(T);
            try
            {
                using (var baseKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if(baseKey!=null)
                        value = (T)baseKey.GetValue(key, default(T));
                }
            }
            catch (Exception ex)
            {
                Error($"RegistryHelperEx.GetMachineRegItemVal Has An Exception. {ex.Message}");
            }

            return value;
        }
        public static bool IsOldVersion()
        {
            if (!String.IsNullOrEmpty(GetMachineRegItemVal<string>(RegistryService.NPSpeed_Path, OOBEComplete_Name)))
            {
                Info("Exist "+ OOBEComplete_Name);
                return false;
            }
            if (!String.IsNullOrEmpty(GetMachineRegItemVal<string>(RegistryService.MACHINEINFO_PATH, ProductVersion_Name)))
            {
                Info("Exist "+ ProductVersion_Name);
                return false;
            }
            var productNameValue = GetMachineRegItemVal<string>(RegistryService.MACHINEINFO_PATH, "ProductName");
            if (!String.IsNullOrEmpty(productNameValue) && !String.IsNullOrEmpty(GetMachineRegItemVal<string>(RegistryService.COEFFCIENT_PATH, productNameValue)) )
            {
                Info($"Exist "+ productNameValue +" in Coeffcient");
                return false;
            }
            return true;
        }
    }
}
