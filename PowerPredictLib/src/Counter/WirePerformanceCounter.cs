/*
 * Watches "Bytes Received/sec" for each Network Interface instance whose name contains none of
 * Wireless, Virtual, Wi-Fi, WiFi, Bluetooth or Mobile, with one PerformanceCounter per adapter in
 * the shared counters list. CreateCounter adds a counter for each such adapter. RefreshCounter
 * keeps the list matched to the adapters present now: it disposes counters for adapters that are
 * gone, re-samples the others and adds new ones. ConversionValue turns a bytes-per-second reading
 * into a rounded log10 of kilobytes per second. Exceptions are logged inside each method and never
 * thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Logging;

namespace PowerPredictLib.Counter
{
    public class WirePerformanceCounter : CounterInterface
    {
        public WirePerformanceCounter()
        {
            category_name = @"Network Interface";
        }

        public override void CreateCounter()
        {
            Logger.Log(Logger.LogSeverity.Info, "WirePerformanceCounter CreateCounter begin");
            try
            {
                foreach (var instance in GetInstances())
                {
                    AddCounterByInstance(instance);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"WirePerformanceCounter  CreateCounter has an exception :" + e.Message);
            }
        }

        public override string[] GetInstances()
        {
            // If reading the category throws, the list is still empty and an empty array is
            // returned.
            List<string> wireCounters = new List<string>();
            try
            {
                // The category name is written out here instead of read from category_name; the
                // two hold the same text.
                PerformanceCounterCategory category = new PerformanceCounterCategory(@"Network Interface");
                foreach (var instance in category.GetInstanceNames().ToList())
                {
                    // string.Contains is ordinal and case-sensitive, so "Mobile Broadband Adapter"
                    // is dropped, while a name with "wireless" in lower case would be kept.
                    if (!instance.Contains("Wireless") && !instance.Contains("Virtual") && !instance.Contains("Wi-Fi") && !instance.Contains("WiFi") 
                        && !instance.Contains("Bluetooth") && !instance.Contains("Mobile"))
                    { 
                        wireCounters.Add(instance); 
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "WirePerformanceCounter GetInstances has an exception :" + e.Message);
            }
            return wireCounters.ToArray();
        }

        public override void RefreshCounter()
        {
            try
            {
                string[] new_instances = GetInstances();

                // The loop runs backwards so that removing the counter at i does not skip the next
                // one.
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    PerformanceCounter counter = counters[i];
                    if (!new_instances.Contains(counter.InstanceName))
                    {
                        RemoveCounterByCounter(counter);
                        Logger.Log(Logger.LogSeverity.Info, "WirePerformanceCounter RefreshCounter instances: " + counter.InstanceName + " removed");
                    }
                    else
                    {
                        // This read moves the counter's sample baseline to the time of the
                        // refresh.
                        counter.NextValue();
                    }
                }

                foreach (var instance in new_instances)
                {
                    // No counter with this instance name means the adapter is new since the last
                    // refresh.
                    int count = counters.Where(c => c.InstanceName == instance).Count();
                    if (count == 0)
                    {
                        AddCounterByInstance(instance);
                        Logger.Log(Logger.LogSeverity.Info, "WirePerformanceCounter RefreshCounter instances: " + instance + " added");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"WirePerformanceCounter RefreshCounter has an exception :" + e.Message);
            }
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                PerformanceCounter counter = new PerformanceCounter(category_name, "Bytes Received/sec", instance);
                // Priming read: the first NextValue of a rate counter returns 0.
                counter.NextValue();
                counters.Add(counter);

                Logger.Log(Logger.LogSeverity.Info, @"WirePerformanceCounter  " + counter_name + " CreateCounter instances: " + instance);
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"WirePerformanceCounter AddCounterByInstance has an exception :" + e.Message);
            }
        }

		public override void RemoveCounterByCounter(PerformanceCounter counter)
		{
			try
			{
				counter.Dispose();
				counters.Remove(counter);
			}
			catch (Exception e)
			{
				Logger.Log(Logger.LogSeverity.Error, @"WirePerformanceCounter RemoveCounterByCounter has an exception :" + e.Message);
			}
		}

		public override double ConversionValue(double value)
        {
			// Example: 10,240 bytes/sec becomes 10 KB/s, giving log10 = 1; anything at or below
			// 1024 bytes/sec gives 0.
			value = value / 1024;
			if ( value <= 1)
				return 0;
			return Math.Round(Math.Log10( value), PowerPredictConfig.Instance.digits);
		}
	}
}
