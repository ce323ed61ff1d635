using Logging;
using PowerPredictLib.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace PowerPredictLib.Processes
{
    /// <summary>
    /// The time between the last two samples.
    /// </summary>
    public class DurationManager
    {
        public static DurationManager Instance { get; } = new DurationManager();

        private DateTime _last = DateTime.Now;

        public double duration_seconds { get; private set; }

        public void UpdateTime()
        {
            var now = DateTime.Now;
            duration_seconds = (now - _last).TotalSeconds;
            _last = now;
        }
    }

    /// <summary>
    /// The apps of the latest sample against a baseline sample: cpu_usage_of_diff is the CPU
    /// seconds an app used since the baseline per second, memory_working_diff its memory growth.
    /// </summary>
    public abstract class AppCollection
    {
        protected List<AllApp> baseline = new List<AllApp>();
        public List<AllApp> curr = new List<AllApp>();

        /// <summary>
        /// The seconds since the baseline sample.
        /// </summary>
        protected virtual double seconds_since_baseline => DurationManager.Instance.duration_seconds;

        public virtual void ExecuteCaculateAndSort()
        {
            var seconds = Math.Max(seconds_since_baseline, 1);
            foreach (var app in curr)
            {
                var before = baseline.FirstOrDefault(v => v.app_name == app.app_name && v.is_app == app.is_app);
                app.cpu_usage_of_diff = before == null ? 0 : Math.Max(app.total_process_time - before.total_process_time, 0) / seconds;
                app.memory_working_diff = app.memory_working - (before?.memory_working ?? 0);
            }
            curr = curr.OrderByDescending(v => v.cpu_usage_of_diff).ToList();
        }

        public double GetTotalMemoryWorking() => curr.Sum(v => v.memory_working);

        public int GetExecuteApNum() => curr.Count(v => v.is_app);
    }

    /// <summary>
    /// The apps of each training sample: the baseline is the previous sample.
    /// </summary>
    public class AIAppCollection : AppCollection
    {
        public static AIAppCollection Instance { get; } = new AIAppCollection();

        /// <summary>
        /// The busiest apps (ai_limit_num) and all apps, busiest first.
        /// </summary>
        public List<AllApp> first_way = new List<AllApp>();
        public List<AllApp> second_way = new List<AllApp>();

        private int _capacity = -1;
        private int _last_capacity = -1;
        private DateTime _sampled = DateTime.Now;
        private double _seconds;

        /// <summary>
        /// The seconds between the last two samples, taken when their apps' CPU times were read.
        /// </summary>
        protected override double seconds_since_baseline => _seconds;

        public void UpdateApps(List<AllApp> apps)
        {
            baseline = curr;
            curr = apps;
            var now = DateTime.Now;
            _seconds = (now - _sampled).TotalSeconds;
            _sampled = now;
        }

        public override void ExecuteCaculateAndSort()
        {
            base.ExecuteCaculateAndSort();
            first_way = curr.Take(Constant.ai_limit_num).ToList();
            second_way = curr;
            _last_capacity = _capacity;
            try
            {
                _capacity = Constant.GetBatteryCapacity();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetBatteryCapacity has an exception :" + ex.Message);
                _capacity = -1;
            }
        }

        /// <summary>
        /// The battery drain since the previous sample in W (capacity in mWh); 0 without two
        /// readings.
        /// </summary>
        public double GetEnergyConsumptionRate()
        {
            if (_capacity < 0 || _last_capacity < 0)
            {
                return 0;
            }
            var hours = Math.Max(seconds_since_baseline, 1) / 3600;
            return Math.Round((_last_capacity - _capacity) / 1000.0 / hours, PowerPredictConfig.Instance.digits);
        }
    }

    /// <summary>
    /// The apps of each data-collection report: the baseline is the sample at the last report.
    /// </summary>
    public class GAAppCollection : AppCollection
    {
        public static GAAppCollection Instance { get; } = new GAAppCollection();

        private List<AllApp> _apps = new List<AllApp>();
        private List<AllApp> _others = new List<AllApp>();
        private List<AllApp> _others2 = new List<AllApp>();
        private double _seconds;

        /// <summary>
        /// The sampling intervals added up since the last report.
        /// </summary>
        protected override double seconds_since_baseline => _seconds;

        /// <summary>
        /// Starts a report interval from the given apps, or from the current ones with null.
        /// </summary>
        public void UpdateApps(List<AllApp> apps)
        {
            curr = Copy(apps) ?? curr;
            baseline = curr;
            _seconds = 0;
        }

        public void UpdateCurrApps(List<AllApp> apps)
        {
            curr = Copy(apps);
            _seconds += DurationManager.Instance.duration_seconds;
        }

        /// <summary>
        /// The AI collection holds the same apps: this one keeps its figures on copies.
        /// </summary>
        private static List<AllApp> Copy(List<AllApp> apps) => apps?.Select(v => v.Clone()).ToList();

        /// <summary>
        /// Splits the apps, busiest first: windowed apps (ga_app_limit_num), then the others
        /// (ga_other_limit_num) and the next others (ga_other2_limit_num).
        /// </summary>
        public override void ExecuteCaculateAndSort()
        {
            base.ExecuteCaculateAndSort();
            _apps = curr.Where(v => v.is_app).Take(Constant.ga_app_limit_num).ToList();
            var others = curr.Where(v => !v.is_app).ToList();
            _others = others.Take(Constant.ga_other_limit_num).ToList();
            _others2 = others.Skip(Constant.ga_other_limit_num).Take(Constant.ga_other2_limit_num).ToList();
        }

        public List<AllApp> GetApps() => _apps;

        public List<AllApp> GetOthers() => _others;

        public List<AllApp> GetOthers2() => _others2;

        public double GetTotalCpuTime() => curr.Sum(v => v.cpu_usage_of_diff);
    }

    /// <summary>
    /// Follows the foreground app through the DataProvider (app/get_top_app) every
    /// l_top_ap_duration seconds and counts its changes.
    /// </summary>
    public class TopAppInformation
    {
        public static TopAppInformation Instance { get; } = new TopAppInformation();

        private Timer _timer;
        private string _last_top_app = string.Empty;
        private int _ap_change_number;
        private int _ga_ap_change_number;

        public void Init()
        {
            _timer = new Timer(TimeSpan.FromSeconds(PowerPredictConfig.Instance.l_top_ap_duration).TotalMilliseconds);
            _timer.Elapsed += (sender, e) => CheckTopApp();
            _timer.Start();
        }

        public string GetActiveWindowProcessName() => RpcAgentHelper.Instance.MakeRequest("app", "get_top_app");

        /// <summary>
        /// The changes since the last sample.
        /// </summary>
        public int GetApChangeNumber()
        {
            var number = _ap_change_number;
            _ap_change_number = 0;
            return number;
        }

        /// <summary>
        /// The changes since the last report.
        /// </summary>
        public int GetGaApChangeNumber()
        {
            var number = _ga_ap_change_number;
            _ga_ap_change_number = 0;
            return number;
        }

        private void CheckTopApp()
        {
            try
            {
                var top_app = GetActiveWindowProcessName();
                if (string.IsNullOrEmpty(top_app) || top_app == _last_top_app)
                {
                    return;
                }
                _last_top_app = top_app;
                _ap_change_number++;
                _ga_ap_change_number++;
                TopApHelper.Instance.OnTopApChangedNumChanged();
                // Once the sampling timer has stopped, samples are taken at each change.
                if (ProcessInformation.Instance.GetAILearnigCompletedDataCount())
                {
                    _ = ProcessInformation.Instance.ExecuteByTopApChange();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "CheckTopApp has an exception :" + ex.Message);
            }
        }
    }
}
