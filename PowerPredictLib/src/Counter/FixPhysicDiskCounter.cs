/*
 * Watches the "Disk Bytes/sec" rate of one PhysicalDisk instance only: the first one whose name
 * contains "C:". CreateCounter adds that counter if such a disk exists. RefreshCounter adds it
 * only while the counters list is empty, so once a counter exists, refreshing never replaces or
 * removes it. ConversionValue applies the same log10-of-kilobytes scale as the external disk
 * counter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Logging;

namespace PowerPredictLib.Counter
{
    public class FixPhysicDiskCounter : CounterInterface
    {
        public FixPhysicDiskCounter()
        {
            // This must be set before any method queries the category.
            category_name = @"PhysicalDisk";
        }

        public override void CreateCounter()
        {
            Logger.Log(Logger.LogSeverity.Info, "FixPhysicDiskCounter CreateCounter begin");
            try
            {
                string[] instances = GetInstances();
                if (instances.Length > 0)
                {
                    // When several instance names contain "C:", only the first one returned by
                    // GetInstanceNames is tracked, and the rest are ignored.
                    AddCounterByInstance(instances[0]);
                }
                
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "FixPhysicDiskCounter CreateCounter has an exception :" + e.Message);
            }
        }

        public override string[] GetInstances()
        {
            string[] disks = new string[0];
            try
            {
                PerformanceCounterCategory category = new PerformanceCounterCategory(category_name);
                // Example: from "0 C:" and "1 D:" only "0 C:" survives; with no match the array is
                // empty and nothing is added.
                disks = category.GetInstanceNames().Where(inst => inst.Contains("C:")).ToArray();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"FixPhysicDiskCounter  GetInstances has an exception :" + e.Message);
            }
            return disks;
        }

        public override void RefreshCounter()
        {
            try
            {
                string[] instances = GetInstances();
                // Requiring an empty list stops refresh from adding a duplicate counter. It also
                // means a failed earlier add is retried on each refresh.
                if (instances.Length > 0 && counters.Count == 0)
                {
                    AddCounterByInstance(instances[0]);
                }                    
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"FixPhysicDiskCounter RefreshCounter has an exception :" + e.Message);
            }
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                PerformanceCounter counter = new PerformanceCounter(category_name, "Disk Bytes/sec", instance);
                // The first read of a rate counter returns 0, so this call only sets the baseline
                // sample.
                counter.NextValue();
                counters.Add(counter);

                Logger.Log(Logger.LogSeverity.Info, @"FixPhysicDiskCounter  " + counter_name + " CreateCounter instances: " + instance);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"FixPhysicDiskCounter AddCounterByInstance has an exception :" + e.Message);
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
                Logger.Log(Logger.LogSeverity.Error, @"FixPhysicDiskCounter RemoveCounterByCounter has an exception :" + e.Message);
            }
        }

        public override double ConversionValue(double value)
        {
			// Example: 5,120 bytes/sec becomes 5 KB/s, giving log10 ≈ 0.699 at the configured
			// digits; anything at or below 1024 bytes/sec gives 0.
			value = value / 1024;
			if (value <= 1)
				return 0;
			return Math.Round(Math.Log10(value), PowerPredictConfig.Instance.digits);
        }
    }
}
