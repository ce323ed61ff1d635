/*
 * Watches the "Disk Bytes/sec" rate of every PhysicalDisk instance except "_Total" and any whose
 * name contains "C:", with one PerformanceCounter per disk in the shared counters list.
 * CreateCounter fills that list once. RefreshCounter then keeps it matched to the disks present
 * now: it disposes counters for vanished disks, re-samples the ones that remain and adds new ones.
 * ConversionValue turns a raw bytes-per-second reading into a rounded log10 of kilobytes per
 * second. Each method catches and logs its own exceptions, so a failure leaves the list partly
 * built and never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Logging;

namespace PowerPredictLib.Counter
{
    public class ExternalDiskCounter : CounterInterface
    {

        public ExternalDiskCounter()
        {
            // Every method reads category_name, so it must be set before CreateCounter or
            // GetInstances runs.
            category_name = @"PhysicalDisk";
        }

        public override void CreateCounter()
        {
            Logger.Log(Logger.LogSeverity.Info, "ExternalDiskCounter CreateCounter begin");
            try
            {
                // AddCounterByInstance logs its own failures, so one disk that cannot be opened
                // does not stop the others from being added.
                foreach (var instance in GetInstances())
                {
                    AddCounterByInstance(instance);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"ExternalDiskCounter  " + counter_name + " CreateCounter has an exception :" + e.Message);
            }
        }

        public override string[] GetInstances()
        {
            // Starting from an empty array means a failure to read the category gives callers
            // nothing to loop over, rather than null.
            string[] disks = new string[0];
            try
            {
                PerformanceCounterCategory category = new PerformanceCounterCategory(category_name);
                // The test is a substring match, so an instance such as "0 C: D:" is dropped as
                // well as "0 C:", while "1 D:" is kept.
                disks = category.GetInstanceNames().Where(inst => inst != "_Total" && !inst.Contains("C:")).ToArray();

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "ExternalDiskCounter GetInstances has an exception :" + e.Message);
            }
            return disks;
        }

        public override void RefreshCounter()
        {
            try
            {
                string[] new_instance = GetInstances();

                // The loop runs backwards because RemoveCounterByCounter takes items out of
                // counters, and that would shift the indexes still to be visited.
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    PerformanceCounter counter = counters[i];
                    if (!new_instance.Contains(counter.InstanceName))
                    {
                        RemoveCounterByCounter(counter);
                        Logger.Log(Logger.LogSeverity.Info, "ExternalDiskCounter RefreshCounter instances: " + counter.InstanceName + " removed");
                    }
                    else
                    {
                        // Reading a surviving counter moves its sample baseline to now, so its
                        // next reading covers only the time since this refresh.
                        counter.NextValue();
                    }
                }

                foreach (var instance in new_instance)
                {
                    // A zero count means the disk appeared after the last refresh and has no
                    // counter yet.
                    int count = counters.Where(c => c.InstanceName == instance).Count();
                    if (count == 0)
                    {
                        AddCounterByInstance(instance);
                        Logger.Log(Logger.LogSeverity.Info, "ExternalDiskCounter RefreshCounter instances: " + instance + " added");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"ExternalDiskCounter RefreshCounter has an exception :" + e.Message);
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
                Logger.Log(Logger.LogSeverity.Error, @"ExternalDiskCounter RemoveCounterByCounter has an exception :" + e.Message);
            }
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                // A rate counter needs two samples, and its first NextValue returns 0, so this
                // read only sets the baseline for the next one.
                PerformanceCounter counter = new PerformanceCounter(category_name, "Disk Bytes/sec", instance);
                counter.NextValue();
                // The counter joins the list only if both construction and the priming read
                // succeeded.
                counters.Add(counter);

                Logger.Log(Logger.LogSeverity.Info, "ExternalDiskCounter CreateCounter instances: " + instance);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"ExternalDiskCounter AddCounterByInstance has an exception :" + e.Message);
            }
        }

        public override double ConversionValue(double value)
        {
			// Example: 1,048,576 bytes/sec becomes 1024 KB/s, and log10 gives about 3.0103,
			// rounded to the configured digits; anything at or below 1024 bytes/sec gives 0, which
			// also keeps Log10 away from zero and negative input.
			value = value / 1024;
			if (value <= 1)
				return 0;
			return Math.Round(Math.Log10(value), PowerPredictConfig.Instance.digits);
        }
    }
}
