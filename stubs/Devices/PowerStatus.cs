// Stand-in for the battery power status of Windows (System.Windows.Forms.SystemInformation.PowerStatus,
// which Mono does not implement): read from this machine's /sys/class/power_supply (or the folder that
// POWER_SUPPLY_PATH names), or the state last given to SetState; and for the notice of a change of
// the power line (Microsoft.Win32.SystemEvents.PowerModeChanged, which Mono never raises): the line
// status is read each second.
using System;
using System.IO;
using System.Linq;

namespace Evritra.Devices
{
    public enum PowerLineStatus
    {
        Offline,
        Online,
        Unknown,
    }

    public static class PowerStatus
    {
        private static Tuple<PowerLineStatus, float> _state;

        /// <summary>
        /// Online where the machine has no supply that says otherwise (a desktop).
        /// </summary>
        public static PowerLineStatus PowerLineStatus => _state?.Item1 ??
            (Supplies("Mains").Any(s => Read(s, "online") == "0") && Supplies("Battery").Any() ? PowerLineStatus.Offline : PowerLineStatus.Online);

        /// <summary>
        /// From 0 to 1; 1 where the machine has no battery.
        /// </summary>
        public static float BatteryLifePercent => _state?.Item2 ??
            Supplies("Battery").Select(s => float.Parse(Read(s, "capacity")) / 100).DefaultIfEmpty(1).First();

        private static EventHandler _powerModeChanged;
        private static System.Threading.Timer _watch;
        private static PowerLineStatus _last;

        /// <summary>
        /// Raised when the line status changes.
        /// </summary>
        public static event EventHandler PowerModeChanged
        {
            add
            {
                _powerModeChanged += value;
                if (_watch == null)
                {
                    _last = PowerLineStatus;
                    _watch = new System.Threading.Timer(_ => Watch(), null, 1000, 1000);
                }
            }
            remove { _powerModeChanged -= value; }
        }

        private static void Watch()
        {
            try
            {
                var status = PowerLineStatus;
                if (status != _last)
                {
                    _last = status;
                    _powerModeChanged?.Invoke(null, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void SetState(PowerLineStatus lineStatus, float batteryLifePercent)
        {
            _state = Tuple.Create(lineStatus, batteryLifePercent);
        }

        public static string[] Supplies(string type)
        {
            var root = Environment.GetEnvironmentVariable("POWER_SUPPLY_PATH") ?? "/sys/class/power_supply";
            return Directory.Exists(root) ? Directory.GetDirectories(root).Where(s => Read(s, "type") == type).ToArray() : new string[0];
        }

        public static string Read(string supply, string name)
        {
            var file = Path.Combine(supply, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
