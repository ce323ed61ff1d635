/*
 * Singleton wrapper around local-machine registry values. It reads two battery lifetime figures,
 * records a first-launch time once, and stores an S0 entry time that it later compares with the
 * current time. Every method swallows exceptions and falls back to -1, an empty string or its
 * default result. Timestamps are written with DateTime.Now.ToString() and read back with
 * DateTime.Parse, both using the current culture.
 */
using DataCollection.Helper;
using Logging;
using Microsoft.Win32;
using System;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class PowerModeHelper
    {
        public static PowerModeHelper Instance { get; } = new PowerModeHelper();

        /// <summary>
        /// Returns -1 when the value is missing or cannot be parsed. The stored value goes through
        /// ToString before double.Parse, so both string and numeric registry values work.
        /// </summary>
        public double GetLongBatteryBeforeTime()
        {
            double before_time = -1;
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode"))
                {
                    if (reg != null)
                    {
                        before_time = double.Parse(reg.GetValue("BeforeLifeTime", -1).ToString());
                    }
                }
            }
            catch (Exception)
            {
            }

            return before_time;
        }

        /// <summary>
        /// Same rules as GetLongBatteryBeforeTime, applied to EffectiveLifeTime.
        /// </summary>
        public double GetLongBatteryAfterTime()
        {
            double effective_time = -1;
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode"))
                {
                    if (reg != null)
                    {
                        effective_time = double.Parse(reg.GetValue("EffectiveLifeTime", -1).ToString());
                    }
                }
            }
            catch (Exception)
            {
            }

            return effective_time;
        }

        /// <summary>
        /// Writes only when no value is stored yet, so the first recorded time survives later
        /// calls.
        /// </summary>
        public void SetFirstLaunchTime()
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection"))
                {
                    if (reg != null)
                    {
                        string value = reg.GetValue("ai_first_launch_time", string.Empty).ToString();
                        if (string.IsNullOrEmpty(value))
                        {
                            reg.SetValue("ai_first_launch_time", DateTime.Now.ToString());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string GetFirstLaunchTime()
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection"))
                {
                    if (reg != null)
                    {
                        return reg.GetValue("ai_first_launch_time", string.Empty).ToString();
                    }
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns whether at least 10 minutes have passed since the stored S0 time, together with
        /// the elapsed time. For example, 4 minutes gives (false, 4 min) and 12 minutes gives
        /// (true, 12 min). A missing or unparsable value gives (true, TimeSpan.Zero). A time in the
        /// future gives a negative difference, which counts as under 10.
        /// </summary>
        public (bool, TimeSpan) IsOverOsExistTen()
        {
            bool isover = true;
            TimeSpan diffTime = TimeSpan.Zero;
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection"))
                {
                    if (reg != null)
                    {
                        string value = reg.GetValue("os_enter_s0_time", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            DateTime pTime = DateTime.Parse(value);
                            diffTime = DateTime.Now - pTime;
                            if (diffTime.TotalMinutes < 10)
                            {
                                isover = false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return (isover, diffTime);
        }

        /// <summary>
        /// Overwrites the stored time on every call; IsOverOsExistTen measures from the latest
        /// write.
        /// </summary>
        public void SetOsEnterS0Time()
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection"))
                {
                    if (reg != null)
                    {
                        reg.SetValue("os_enter_s0_time", DateTime.Now.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
