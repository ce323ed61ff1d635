using System.Collections.Generic;

namespace PowerPredictLib.Processes
{
    /// <summary>
    /// One app (a windowed process, is_app) or background process of a sample, with its process
    /// ids, CPU seconds and memory (MB), and what sampling and prediction derive from them.
    /// </summary>
    public class AllApp
    {
        public string app_name;
        public string ori_name;
        public List<int> ids = new List<int>();
        public double total_process_time;
        public double cpu_usage_of_diff;
        public double cpu_usage_of_diff_after_coeffcient;
        public double coeffcient;
        public double weight;
        public bool is_app;
        public bool is_custom;
        public string product_name;
        public double memory_working;
        public double memory_working_diff;

        public AllApp Clone() => (AllApp)MemberwiseClone();
    }

    /// <summary>
    /// What a sample stores of an app.
    /// </summary>
    public class IApp
    {
        public string app_name;
        public double total_process_time;
        public double cpu_usage_of_diff;
        public bool is_app;
    }

    /// <summary>
    /// The DataProvider's reply to app/get_apps, {"data": [apps]}; allAppJson is the apps' JSON.
    /// </summary>
    public class AppResponse
    {
        public Newtonsoft.Json.Linq.JToken data;
        public string allAppJson => data?.ToString();
    }

    /// <summary>
    /// The predicted share of the battery drain of one factor (an app, a device or the constant).
    /// </summary>
    public class PredictResult
    {
        public string factor;
        public AppType type;
        public bool is_app;
        public double coeffcient;
        public double diff_after_coff;
        public double predict_energy_rate;
        public double predict_all;
        public double energy_percent;
    }

    /// <summary>
    /// How often an app was seen in the samples and its summed CPU usage.
    /// </summary>
    public class PickUpApp
    {
        public string app_name;
        public bool is_app;
        public int count;
        public double total_cpu_usage_of_diff;
        public double average_cpu_usage_of_diff => total_cpu_usage_of_diff / count;
    }
}
