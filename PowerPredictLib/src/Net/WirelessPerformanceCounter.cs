/*
 * Measures received-byte rates on network interfaces whose instance names look wireless, using
 * Windows performance counters from the "Network Interface" category. CreateCounter builds one
 * "Bytes Received/sec" counter for each matching instance. RefreshCounter reconciles the inherited
 * counters list with the current instances: it disposes vanished ones, samples the survivors and
 * adds new ones. ConversionValue turns a raw bytes-per-second reading into a log scale.
 */
using PowerPredictLib.Counter;
using System;
using System.Diagnostics;
using System.Linq;

namespace PowerPredictLib.Net
{
    public class WirelessPerformanceCounter : CounterInterface
    {
        public WirelessPerformanceCounter()
        {
            // GetInstances builds its category from this name, so it must be set before any
            // counter is created.
            category_name = "Network Interface";
        }

        public override void CreateCounter()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "WirelessPerformanceCounter CreateCounter begin");
            try
            {
                foreach (string instance in this.GetInstances())
                {
                    this.AddCounterByInstance(instance);
                }
            }
            catch (Exception ex)
            {
                // AddCounterByInstance catches its own errors, so this mostly catches a failure in
                // GetInstances, which leaves no counters created.
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "WirelessPerformanceCounter  " + counter_name + " CreateCounter has an exception :" + ex.Message);
            }
        }

        public override string[] GetInstances()
        {
            PerformanceCounterCategory category = new PerformanceCounterCategory(category_name);
            // String.Contains is case-sensitive, so a name such as "wifi adapter" is not matched.
            var instanceNamesToInclude = category.GetInstanceNames().Where(name => name.Contains("Wireless") || name.Contains("Wi-Fi") || name.Contains("WiFi"));
            return instanceNamesToInclude.ToArray();
        }


        public override void RefreshCounter()
        {
            try
            {
                string[] newInstances = GetInstances();

                // 已存在的实例更新
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    // Iterating from the end keeps the remaining indices valid while
                    // RemoveCounterByCounter deletes entries from counters.
                    PerformanceCounter counter = counters[i];
                    if (!newInstances.Contains(counter.InstanceName))
                    {
                        this.RemoveCounterByCounter(counter);
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "WirelessPerformanceCounter RefreshCounter instances: " + counter.InstanceName + " removed");
                    }
                    else
                    {
                        // Surviving counters are sampled here and the value discarded.
                        counter.NextValue();
                    }
                }

                // 添加新实例
                foreach (var instance in newInstances)
                {
                    // A counter is added only when no existing counter has this instance name, so
                    // a refresh never duplicates an instance.
                    if (counters.Where(c => c.InstanceName == instance).Count() == 0)
                    {
                        this.AddCounterByInstance(instance);
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "WirelessPerformanceCounter RefreshCounter instances: " + instance + " added");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "WirelessPerformanceCounter RefreshCounter has an exception :" + ex.Message);
            }
        }


        public override void RemoveCounterByCounter(PerformanceCounter counter)
        {
            try
            {
                // If Dispose throws, the empty catch leaves the counter in the list without
                // logging anything.
                counter.Dispose();
                counters.Remove(counter);
            }
            catch (Exception)
            {
            }
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                PerformanceCounter counter = new PerformanceCounter
                {
                    CategoryName = this.category_name,
                    CounterName = "Bytes Received/sec",
                    InstanceName = instance
                };
                // The first NextValue of a rate counter returns 0. This call primes the counter so
                // later reads give a real rate. If construction or priming fails, the counter is
                // never added.
                counter.NextValue();
                counters.Add(counter);
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "WirelessPerformanceCounter  " + counter_name + " CreateCounter instances: " + instance);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "WirelessPerformanceCounter AddCounterByInstance has an exception :" + ex.Message);
            }
        }

        //count KB/S
        public override double ConversionValue(double value)
        {
            // For example, 102400 bytes/s becomes 100 KB/s, and log10 gives 2. Any reading up to
            // 1024 bytes/s returns 0, which also keeps the logarithm away from zero and negative
            // inputs.
            value /= 1024.0;
            if (value <= 1)
            {
                return 0;
            }
            else
            {
                return Math.Round(Math.Log10(value), PowerPredictConfig.Instance.digits);
            }
        }

    }
}
