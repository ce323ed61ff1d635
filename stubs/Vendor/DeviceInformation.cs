// Stand-in for the vendor's device information library (Evritra.VantageService.Utilities.DeviceInformation):
// registry values, SMBIOS facts read from this machine's /sys/class/dmi/id, OS facts and device tags.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.DeviceInformation.OS;
using Evritra.VantageService.Utilities.DeviceInformation.Smbios;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    public static class Device
    {
        public static RegistryReader Registry { get; } = new RegistryReader();

        public static ISmbInfo Smbios { get; } = new DmiSmbInfo();

        public static IWindowsInfo Os { get; } = new OsInfo();

        public static IDeviceTagAgent Tag { get; } = new RegistryTagAgent();
    }

    public class RegistryReader
    {
        /// <summary>
        /// Path is "HKLM\..." or "HKEY_LOCAL_MACHINE\..."; null when the key or value is missing.
        /// </summary>
        public string QueryValue(string path, string name, bool use64BitView = false)
        {
            var hive = path.Substring(0, path.IndexOf('\\'));
            var baseHive = hive == "HKCU" || hive == "HKEY_CURRENT_USER" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            using (var root = RegistryKey.OpenBaseKey(baseHive, use64BitView ? RegistryView.Registry64 : RegistryView.Default))
            using (var key = root.OpenSubKey(path.Substring(hive.Length + 1)))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }

    internal class DmiSmbInfo : ISmbInfo
    {
        private static string Read(string name)
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public string Manufacturer => Read("sys_vendor");

        public string Brand => Read("product_family");

        public string SubBrand => Read("product_version");

        public string Family => Read("product_family");

        public string Mtm => Read("product_name");

        public string Mt => Mtm.Length > 4 ? Mtm.Substring(0, 4) : Mtm;

        public string EvritraEnclosureType => Read("chassis_type");

        public string EvritraSerialNumber => Read("product_serial");

        public string Sku => Read("product_sku");

        public string BiosDate => Read("bios_date");

        public string BiosVersion => Read("bios_version");

        public string EcVersion => Read("ec_firmware_release");
    }

    internal class OsInfo : IWindowsInfo
    {
        public string CurrentGeo => RegionInfo.CurrentRegion.TwoLetterISORegionName;

        public string CurrentLocale => CultureInfo.CurrentCulture.Name;

        public string OsFullVersion => Environment.OSVersion.VersionString;

        public string OsBitness => Environment.Is64BitOperatingSystem ? "64" : "32";
    }

    /// <summary>
    /// Device tags are the values under HKLM\SOFTWARE\CALTETIX\DeviceTags.
    /// </summary>
    internal class RegistryTagAgent : IDeviceTagAgent
    {
        public IEnumerable<KeyValuePair<string, string>> AllTags
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CALTETIX\DeviceTags"))
                {
                    return key?.GetValueNames().Select(n => new KeyValuePair<string, string>(n, key.GetValue(n)?.ToString())).ToList()
                           ?? new List<KeyValuePair<string, string>>();
                }
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation.Smbios
{
    public interface ISmbInfo
    {
        string Manufacturer { get; }

        string Brand { get; }

        string SubBrand { get; }

        string Family { get; }

        string Mtm { get; }

        string Mt { get; }

        string EvritraEnclosureType { get; }

        string EvritraSerialNumber { get; }

        string Sku { get; }

        string BiosDate { get; }

        string BiosVersion { get; }

        string EcVersion { get; }
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation.OS
{
    public interface IWindowsInfo
    {
        string CurrentGeo { get; }

        string CurrentLocale { get; }

        string OsFullVersion { get; }

        string OsBitness { get; }
    }
}

namespace Evritra.VantageService.Utilities.DeviceInformation.Tag
{
    using System.Collections.Generic;

    public interface IDeviceTagAgent
    {
        IEnumerable<KeyValuePair<string, string>> AllTags { get; }
    }
}
