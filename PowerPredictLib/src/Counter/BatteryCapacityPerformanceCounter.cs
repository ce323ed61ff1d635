/*
 * Reads the remaining battery capacity from Windows performance counters in the "BatteryStatus"
 * category, keeping one counter per battery instance in the shared counters list. CreateCounter
 * attaches a counter to the first instance only. RefreshCounter later brings the list in line with
 * the current instance names: it disposes counters whose instance is gone and adds counters for
 * new ones, so after a refresh every listed battery is tracked. The base class sums the readings,
 * and ConversionValue passes that sum through unchanged. The add, create, refresh and remove
 * methods catch and log their own exceptions, so a failing instance only leaves the list shorter.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static Logging.Logger;

namespace PowerPredictLib.Counter
{
    public class BatteryCapacityPerformanceCounter : CounterInterface
    {
        public BatteryCapacityPerformanceCounter() : base()
        {
            category_name = "BatteryStatus";
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                // The counter is added to the list only after the constructor and the first
                // NextValue succeed, so an instance that fails leaves the list unchanged. That
                // first reading is discarded; it gives the counter a prior sample before the base
                // class starts summing.
                PerformanceCounter counter = new PerformanceCounter(category_name, "RemainingCapacity", instance);
                counter.NextValue();
                counters.Add(counter);
                Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter  " + counter_name + " CreateCounter instances: " + instance);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter AddCounterByInstance has an exception :" + ex.Message);
            }
        }

        public override double ConversionValue(double value)
        {
            return value;
        }

        public override void CreateCounter()
        {
            Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter CreateCounter begin");
            try
            {
                // If the category has no instances, no counter is created and the base class
                // NewValue sums to 0 until a refresh finds one. An exception from GetInstances is
                // caught below.
                string[] instances = GetInstances();
                if (instances.Length > 0)
                {
                    AddCounterByInstance(instances[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter CreateCounter has an exception :" + ex.Message);
            }
        }

        public override string[] GetInstances()
        {
            PerformanceCounterCategory category = new PerformanceCounterCategory(category_name);
            string[] instances = category.GetInstanceNames();

            // ToArray hands the caller a copy of the instance names.
            return instances.ToArray();
        }

        public override void RefreshCounter()
        {
            try
            {
                string[] local_instances = GetInstances();

                // The loop runs backwards because RemoveCounterByCounter shrinks counters during
                // the loop; walking forwards would skip the element after each removal. Counters
                // that survive are read once here so their samples stay current.
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    var counter = counters[i];
                    if (!local_instances.Contains(counter.InstanceName))
                    {
                        RemoveCounterByCounter(counter);
                        Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter RefreshCounter instances: " + counter.InstanceName + " removed");
                    } else
                    {
                        counter.NextValue();
                    }
                }

                foreach (var instance in local_instances)
                {
                    // Adds a counter for every instance that has none. For example, if
                    // CreateCounter tracked only battery A, the first refresh that sees A and B
                    // adds a counter for B.
                    if (counters.Where(c => c.InstanceName == instance).Count() == 0)
                    {
                        AddCounterByInstance(instance);
                        Logger.Log(LogSeverity.Info, "BatteryCapacityPerformanceCounter RefreshCounter instances: " + instance + " added");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "WirePerformanceCounter RefreshCounter has an exception :" + ex.Message);
            }
        }

        public override void RemoveCounterByCounter(PerformanceCounter counter)
        {
            try
            {
                // Dispose runs before Remove. If Dispose throws, the counter stays in the list and
                // the error is logged.
                counter.Dispose();
                counters.Remove(counter);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "BatteryCapacityPerformanceCounter RemoveCounterByCounter has an exception :" + ex.Message);
            }
        }
    }
}
