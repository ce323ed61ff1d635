/*
 * Tracks the peak "Max Input Delay" of the "User Input Delay per Session" instance "Max". A
 * one-second timer samples the counter and keeps the largest non-negative reading. The Elapsed
 * callback runs on a thread-pool thread while NewValue is called from elsewhere, so both touch
 * currentMaxValue only under lockObj. Each NewValue call returns the peak of the window since the
 * previous call and then starts a new window. Only CreateCounter starts the timer, and this
 * class's own Dispose stops it.
 */
using Logging;
using System;
using System.Diagnostics;
using System.Timers;

namespace PowerPredictLib.Counter
{
    public class MaxInputDelayCounter : CounterInterface
    {
        /// <summary>
        /// Stays null until StartPollingTimer runs; the null check there means repeated
        /// CreateCounter calls never create a second timer.
        /// </summary>
        private System.Timers.Timer pollingTimer; 
        /// <summary>
        /// Holds the highest reading since the last NewValue; it starts at 0 and is reset to 0
        /// after each read.
        /// </summary>
        private double currentMaxValue;

        /// <summary>
        /// Guards currentMaxValue between the timer thread and NewValue callers.
        /// </summary>
        private object lockObj = new object();

        public MaxInputDelayCounter()
        {
            category_name = @"User Input Delay per Session";
        }

        public override void CreateCounter()
        {
            Logger.Log(Logger.LogSeverity.Info, "MaxInputCounter CreateCounter begin");
            try
            {
                string[] instances = GetInstances();
                if (instances.Length > 0)
                {
                    AddCounterByInstance(instances[0]); 
                }

                // The timer starts even when no counter was added; until RefreshCounter adds one,
                // each tick loops over an empty list.
                StartPollingTimer();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"MaxInputCounter  " + counter_name + " CreateCounter has an exception :" + e.Message);
            }
        }

        private void StartPollingTimer()
        {
            if (pollingTimer == null)
            {
                pollingTimer = new System.Timers.Timer(1000); // 1 秒取一次maxinputdelay
                pollingTimer.Elapsed += PollingCallback;
                // AutoReset makes the timer fire every interval until it is stopped, instead of
                // once.
                pollingTimer.AutoReset = true;
                pollingTimer.Start();
                Logger.Log(Logger.LogSeverity.Info, "MaxInputCounter polling timer started");
            }
        }

        private void StopPollingTimer()
        {
            if (pollingTimer != null)
            {
                // The handler is unhooked before Stop and Dispose, and the field is set back to
                // null so StartPollingTimer can create a new timer later.
                pollingTimer.Elapsed -= PollingCallback;
                pollingTimer.Stop();
                pollingTimer.Dispose();
                pollingTimer = null;
                Logger.Log(Logger.LogSeverity.Info, "MaxInputCounter polling timer stopped");
            }
        }

        private void PollingCallback(object sender, ElapsedEventArgs e)
        {
            try
            {
                // 遍历所有性能计数器
                for (int i = counters.Count - 1; i >= 0; i--)
                {
                    float val = counters[i].NextValue();
                    // Negative readings are ignored, so they can never become the peak.
                    if (val >= 0)
                    {
                        lock (lockObj)
                        {
                            // Example: readings of 12, 40 and 25 on three ticks leave 40 as the
                            // peak until NewValue resets it.
                            if (val > currentMaxValue)
                            {
                                currentMaxValue = val;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "MaxInputCounter PollingCallback has an exception :" + ex.Message);
            }
        }

        public override void AddCounterByInstance(string instance)
        {
            try
            {
                PerformanceCounter counter = new PerformanceCounter(category_name, "Max Input Delay", instance);
                counter.NextValue();
                counters.Add(counter);

                Logger.Log(Logger.LogSeverity.Info, @"MaxInputCounter  " + counter_name + " AddCounterByInstance instances: " + instance);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"MaxInputCounter AddCounterByInstance has an exception :" + e.Message);
            }
        }

        /// <summary>
        /// Unlike the byte-rate counters, the value is used as it stands with no division by 1024;
        /// for example, 100 gives log10 = 2, and anything at or below 1 gives 0.
        /// </summary>
        public override double ConversionValue(double value)
        {
			if (value <= 1)
				return 0;
            return Math.Round(Math.Log10(value), PowerPredictConfig.Instance.digits);
        }

        public override string[] GetInstances()
        {
            // The instance name is fixed and never read from the category, so the list is never
            // empty and refresh always tries "Max".
            return new string[] { "Max"};
        }

        public override void RefreshCounter()
        {
            try
            {
                string[] instances = GetInstances();
                // The counter is re-added only while the list is empty; this method does not start
                // the timer.
                if (instances.Length > 0 && counters.Count == 0)
                {
                    AddCounterByInstance(instances[0]);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, @"MaxInputCounter RefreshCounter has an exception :" + e.Message);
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
                Logger.Log(Logger.LogSeverity.Error, @"MaxInputCounter RemoveCounterByCounter has an exception :" + e.Message);
            }
        }

        public double NewValue()
        {
            double newVal = 0;

            try
            {
                lock (lockObj)
                {
                    newVal = currentMaxValue;
                    currentMaxValue = 0; // 重置为0，开始新的轮询周期
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "MaxInputCounter NewValue has an exception :" + ex.Message);
            }

            // The conversion runs outside the lock. Example: a peak of 250 gives log10 ≈ 2.39794,
            // which is rounded to the configured digits and then to at most two places, so 2.4
            // when digits is 2 or more.
            newVal = ConversionValue(newVal);
            return Math.Round(newVal, 2);
        }

        /// <summary>
        /// Declared with new rather than override, so this runs only when called through a
        /// MaxInputDelayCounter reference. It stops the timer before the base class disposes the
        /// counters.
        /// </summary>
        public new void Dispose()
        {
            StopPollingTimer();
            base.Dispose();
        }
    }
}
