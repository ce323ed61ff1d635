/*
 * Abstract base for a group of PerformanceCounter objects whose readings are reported as one
 * summed value. Subclasses supply instance discovery, creation, refresh, removal and a conversion
 * of the total. StartCounter stores the name and builds the counters, and NewValue is then called
 * repeatedly to sample them. Dispose releases every counter and empties the list, and a later
 * RefreshCounter can rebuild it from the current instances.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using static Logging.Logger;

namespace PowerPredictLib.Counter
{
    public abstract class CounterInterface : IDisposable
    {
        public string category_name = string.Empty;
        public string instance_name = string.Empty;
        public string counter_name = string.Empty;
        /// <summary>
        /// Shared with subclasses, which add and remove entries; it holds one counter per tracked
        /// instance.
        /// </summary>
        public List<PerformanceCounter> counters = new List<PerformanceCounter>();
        public abstract string[] GetInstances();
        public abstract void CreateCounter();
        public abstract void RefreshCounter();
        public abstract void RemoveCounterByCounter(PerformanceCounter counter);
        public abstract void AddCounterByInstance(string instance);
        public abstract double ConversionValue(double value);


        public void StartCounter(string counter_name)
        {
            this.counter_name = counter_name;
            CreateCounter();
        }

        /// <summary>
        /// Sums the next reading of each counter and drops any counter that reports a negative
        /// value. The total goes through ConversionValue and is rounded to two decimals. For
        /// example, readings 30.111 and 20.0 with an identity conversion give 50.11.
        /// </summary>
        public double NewValue()
        {
            double completed_value = 0.0f;
            try
            {
                // The loop runs backwards because RemoveCounterByCounter deletes entries from
                // counters while the loop is running.
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    var counter = counters[i];
                    var value = counter.NextValue();
                    if (value < 0)
                    {
                        Logger.Log(LogSeverity.Info, "CounterInterface NewValue " + counter_name + " has outlier, remove this item.");
                        RemoveCounterByCounter(counter);
                    } else
                    {
                        completed_value += value;
                    }
                }


            }
            catch (Exception ex)
            {
                // After an exception, every counter is released, but the partial sum gathered so
                // far is kept and still returned.
                Dispose();
                Logger.Log(LogSeverity.Info, "CounterInterface NewValue " + counter_name + ", instance " + instance_name + ", has an exception :" + ex.Message);
            }
            finally
            {
                // This runs after both success and failure, so the subclass can recreate counters
                // for the instances present now, including after the Dispose above.
                RefreshCounter();
            }

            completed_value = ConversionValue(completed_value);

            return Math.Round(completed_value, 2);
        }

        public void Dispose()
        {
            for (int i = counters.Count - 1; i >= 0; i--)
            {
                counters[i]?.Dispose();
            }
            counters.Clear();
        }
    }
}
