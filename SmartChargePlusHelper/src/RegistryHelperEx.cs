/*
 * Reads and writes HKLM values and turns every exception into a logged error, so callers get
 * default(T) back or a skipped write.
 */
using Microsoft.Win32;
using System;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartChargePlus.Helper
{
    public class RegistryHelperEx
    {
        public static T GetMachineRegItemVal<T>(string path, string key)
        {
            var value = default(T);
            try
            {
                using (var baseKey = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (baseKey != null)
                        value = (T)baseKey.GetValue(key, default(T));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"RegistryHelperEx.GetMachineRegItemVal Has An Exception. {ex.Message}");
            }

            return value;
        }

        /// <summary>
        /// Writes a value of the SmartCharge key's sub key; enums and bools are stored as numbers.
        /// </summary>
        public static void SetMachineSmartChargeItemValEx(string subKey, string key, object value, RegistryValueKind registryValueKind)
        {
            try
            {
                // CreateSubKey opens or creates the whole path; without write access to HKLM the
                // exception is only logged.
                using (var baseKey = Registry.LocalMachine.CreateSubKey(Constant.SMARTCHARGE_PATH + "\\" + subKey))
                {
                    baseKey.SetValue(key, registryValueKind == RegistryValueKind.DWord ? Convert.ToInt32(value) : value, registryValueKind);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"RegistryHelperEx.SetMachineSmartChargeItemValEx Has An Exception. {ex.Message}");
            }
        }
    }
}
