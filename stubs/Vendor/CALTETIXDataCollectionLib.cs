// Stand-in for the vendor's data-collection library (CALTETIXDataCollectionLib): registry helpers and a
// registry watcher that really work on this machine's (Mono) registry, hardware facts read from this
// machine (/proc, /sys/class/dmi/id, /sys/class/power_supply or the folder POWER_SUPPLY_PATH names,
// /sys/class/backlight, the displays' EDID), and plain stand-ins for the sensors that are not here
// (ambient light, camera, presence): none is supported and none changes state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Models;
using Microsoft.Win32;

namespace CALTETIXDataCollectionLib.Models
{
    public enum AdaptiveDisplayBrightnessState
    {
        Unknown,
        Off,
        On,
    }

    public enum SystemExecutionState
    {
        NoUnDefined,
        DisplayRequired,
        SystemRequired,
    }
}

namespace CALTETIXDataCollectionLib.Helper
{
    public static class UserFolderHelper
    {
        /// <summary>
        /// The user's LocalAppData folder.
        /// </summary>
        public static string GetLocalAppDataPath() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public class CameraMonitor
    {
        public enum CameraState
        {
            NotUse,
            InUse,
        }
    }

    /// <summary>
    /// The presence (human presence detection) sensor: not here.
    /// </summary>
    public class HpdHelper
    {
        public static HpdHelper Instance { get; } = new HpdHelper();

        public void Initialize()
        {
        }

        public bool IsHpdSupported() => false;

        public (int countm100, int count0, int count255) GetHpdSensorState() => (0, 0, 0);

        public void RegisterHpdStateChanged(Action<(int countm100, int count0, int count255)> handler)
        {
        }

        public void UnRegisterHpdStateChanged()
        {
        }
    }

    /// <summary>
    /// Raises RegistryKeyValueChanged when a value under the key is added, changed or removed.
    /// Mono's registry has no change notification, so the key is read again every second.
    /// </summary>
    public class RegistryWatcher : IDisposable
    {
        public class RegistryKeyValueChangedArgs : EventArgs
        {
        }

        public event EventHandler<RegistryKeyValueChangedArgs> RegistryKeyValueChanged;

        private readonly RegistryHive _hive;
        private readonly string _path;
        private Timer _timer;
        private string _values;

        public RegistryWatcher(RegistryHive hive, string path)
        {
            _hive = hive;
            _path = path;
        }

        public void Start()
        {
            _values = ReadValues();
            _timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        public void Dispose() => _timer?.Dispose();

        private void Poll()
        {
            var values = ReadValues();
            if (values != _values)
            {
                _values = values;
                RegistryKeyValueChanged?.Invoke(this, new RegistryKeyValueChangedArgs());
            }
        }

        private string ReadValues()
        {
            using (var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Default))
            using (var key = root.OpenSubKey(_path))
            {
                return key == null ? null : string.Join("\n", key.GetValueNames().Select(n => n + "=" + Utils.RegistryUtils.Format(key.GetValue(n))));
            }
        }
    }
}

namespace CALTETIXDataCollectionLib.Utils
{
    public static class RegistryUtils
    {
        public static object GetRegKeyValue(RegistryHive hive, string path, string name)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// Whether the key at path has the subkey.
        /// </summary>
        public static bool IsRegKeyExisting(RegistryHive hive, string path, string subKey)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.OpenSubKey(path))
            {
                return key != null && key.GetSubKeyNames().Contains(subKey, StringComparer.OrdinalIgnoreCase);
            }
        }

        public static bool IsRegValueExisting(RegistryHive hive, string path, string name) => GetRegKeyValue(hive, path, name) != null;

        public static void SetRegKeyValue(RegistryHive hive, string path, RegistryValueKind kind, string name, object value)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = root.CreateSubKey(path))
            {
                key.SetValue(name, value, kind);
            }
        }

        internal static string Format(object value) => value is byte[] bytes ? BitConverter.ToString(bytes) : value is string[] lines ? string.Join("|", lines) : value?.ToString();
    }
}

namespace CALTETIXDataCollectionLib.SKU
{
    public static class HardwareInfo
    {
        public static string GetCPUDescription() =>
            Machine.Lines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(new[] { ':' }, 2)[1].Trim() ?? string.Empty;

        /// <summary>
        /// In bytes.
        /// </summary>
        public static long GetPhysicalMemory() =>
            long.Parse(Machine.Lines("/proc/meminfo").First(l => l.StartsWith("MemTotal")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;

        public static string GetSystemProductName() => Machine.Read("/sys/class/dmi/id/product_name");

        public static string GetSystemSKU() => Machine.Read("/sys/class/dmi/id/product_sku");

        public static string GetSystemFamily() => Machine.Read("/sys/class/dmi/id/product_family");

        /// <summary>
        /// The diagonal of the first display with an EDID, in inches, one decimal; "" without one.
        /// </summary>
        public static string GetDisplaySize()
        {
            var edid = Directory.Exists("/sys/class/drm")
                ? Directory.GetDirectories("/sys/class/drm").Select(d => Path.Combine(d, "edid")).Where(File.Exists).Select(File.ReadAllBytes).FirstOrDefault(e => e.Length > 22)
                : null;
            return edid == null ? string.Empty : Math.Round(Math.Sqrt(edid[21] * edid[21] + edid[22] * edid[22]) / 2.54, 1).ToString();
        }

        public static int GetBatteryEstimatedChargeRemaining() => Machine.Battery("capacity");

        /// <summary>
        /// Capacities in mWh.
        /// </summary>
        public static int GetBatteryFullChargeCapacity() => Machine.Battery("energy_full") / 1000;

        public static int GetBatteryDesignCapacity() => Machine.Battery("energy_full_design") / 1000;

        public static int GetBatteryCycleCount() => Machine.Battery("cycle_count");
    }

    public static class SoftwareInfo
    {
        public static string GetOSVersion() => Environment.OSVersion.VersionString;
    }
}

namespace CALTETIXDataCollectionLib
{
    internal static class Machine
    {
        public static string[] Lines(string file) => File.Exists(file) ? File.ReadAllLines(file) : new string[0];

        public static string Read(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;

        /// <summary>
        /// A number of the first battery; -1 without one.
        /// </summary>
        public static int Battery(string name)
        {
            var battery = Evritra.Devices.PowerStatus.Supplies("Battery").FirstOrDefault();
            var value = battery == null ? null : Evritra.Devices.PowerStatus.Read(battery, name);
            return string.IsNullOrEmpty(value) ? -1 : (int)long.Parse(value);
        }
    }

    public static class PredictedTime
    {
        /// <summary>
        /// From 0 to 100.
        /// </summary>
        public static float GetBatteryLifePercent() => Evritra.Devices.PowerStatus.BatteryLifePercent * 100;
    }

    public static class StateBatteryApp
    {
        /// <summary>
        /// The active power plan's FriendlyName under HKLM\SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes.
        /// </summary>
        public static string GetCurrentPowerPlanName()
        {
            const string schemes = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
            var active = Utils.RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, schemes, "ActivePowerScheme")?.ToString();
            return active == null ? string.Empty : Utils.RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, schemes + "\\" + active, "FriendlyName")?.ToString() ?? string.Empty;
        }
    }

    public static class UsageSituation
    {
        /// <summary>
        /// The first backlight's brightness in percent; -1 without one.
        /// </summary>
        public static int GetLCDBrightness(int display)
        {
            var backlight = Directory.Exists("/sys/class/backlight") ? Directory.GetDirectories("/sys/class/backlight").FirstOrDefault() : null;
            return backlight == null ? -1 : int.Parse(Machine.Read(Path.Combine(backlight, "brightness"))) * 100 / int.Parse(Machine.Read(Path.Combine(backlight, "max_brightness")));
        }
    }

    /// <summary>
    /// The camera and ambient-light sensors: not here.
    /// </summary>
    public static class StateOthter1
    {
        public static bool IsSupportCamera() => false;

        public static bool IsSupportAmbientLightSensor() => false;

        public static CameraMonitor.CameraState GetCameraState() => CameraMonitor.CameraState.NotUse;

        public static void RegisterCameraStateChanged(Action<CameraMonitor.CameraState> handler)
        {
        }

        public static void UnregisteryCameraStateChanged()
        {
        }

        public static void RegisterAdaptiveDisplayBrightnessStateChanged(Action<AdaptiveDisplayBrightnessState> handler)
        {
        }

        public static void UnregisterAdaptiveDisplayBrightnessStateChanged()
        {
        }
    }

    /// <summary>
    /// No program here asks the system to keep the display on.
    /// </summary>
    public static class StateOverall
    {
        public static SystemExecutionState GetSystemExecutionState() => SystemExecutionState.NoUnDefined;

        public static void RegisterSystemExecutionStateChanged(Action<SystemExecutionState> handler, long interval)
        {
        }

        public static void UnregisterSystemExecutionStateChanged()
        {
        }
    }
}
