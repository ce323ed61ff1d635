/*
 * Samples per-app CPU data and system counters while on battery, stores each combined sample as a
 * database row, and starts training and prediction once the row count passes configured
 * thresholds. Init creates the table, starts five counters and the timer. Each timer tick or
 * top-app change runs the same pipeline: update durations, scan apps through an RPC request, let
 * the app collections compute and sort, then build a parameter dictionary and insert it. The row
 * count is cached in LearnigCompletedDataCount and compared with l_Initial1_data to start training
 * and with l_Initial2_data to stop the timer and run prediction.
 */
using PowerPredictLib.Counter;
using PowerPredictLib.Helper;
using PowerPredictLib.Net;
using PowerPredictLib.Train;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Logging;

namespace PowerPredictLib.Processes
{
    public class ProcessInformation
    {
        public static ProcessInformation Instance { get; } = new ProcessInformation();

        /// <summary>
        /// Null when StartTimer found enough rows or once ScanAllAppInfo reaches the threshold;
        /// every use goes through the null-conditional operator.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Cached database row count; 0 means it has not been read, so the getter asks the database
        /// again.
        /// </summary>
        private int LearnigCompletedDataCount;

        /// <summary>
        /// 无线接收速度
        /// </summary>
        private WirelessPerformanceCounter wirelessPerformanceCounter = new WirelessPerformanceCounter();

        /// <summary>
        /// 有线接收速度
        /// </summary>
        private WirePerformanceCounter wirePerformanceCounter = new WirePerformanceCounter();

        /// <summary>
        /// SSD和硬盘读写速度
        /// </summary>
        private FixPhysicDiskCounter fixPhysicDiskCounter = new FixPhysicDiskCounter();

        /// <summary>
        /// USB读写速度
        /// </summary>
        private ExternalDiskCounter externalDiskCounter = new ExternalDiskCounter();

        /// <summary>
        /// 最大的input delay
        /// </summary>
        private MaxInputDelayCounter maxInputDelayCounter = new MaxInputDelayCounter();

        public ProcessInformation()
        {

        }

        /// <summary>
        /// 是否采样数据满足训练要求
        /// </summary>
        /// <returns>true：满足训练要求</returns>
        public bool GetAILearnigCompletedDataCount()
        {
            // Queries only while the cache is 0. A failed query is ignored and leaves 0, so the
            // answer is then false unless l_Initial2_data is 0 or less.
            if (LearnigCompletedDataCount == 0)
            {
                try
                {
                    LearnigCompletedDataCount = DataBaseHelper.GetDataCount();
                }
                catch
                {
                }
            }
            return LearnigCompletedDataCount >= PowerPredictConfig.Instance.l_Initial2_data;
        }

        public void Init()
        {
            // The table is created before anything reads row counts, and every counter is started
            // under its own name before the timer can fire and sample it.
            DataBaseHelper.CreateTable();
            wirelessPerformanceCounter.StartCounter($"{nameof(wirelessPerformanceCounter)}_1");
            wirePerformanceCounter.StartCounter($"{nameof(wirePerformanceCounter)}_1");
            fixPhysicDiskCounter.StartCounter($"{nameof(fixPhysicDiskCounter)}_1");
            externalDiskCounter.StartCounter($"{nameof(externalDiskCounter)}_1");
            maxInputDelayCounter.StartCounter($"{nameof(maxInputDelayCounter)}_1");
            StartTimer();
        }
        public void StartTimer()
        {
            // Example: with l_Initial2_data = 100 and 100 rows already stored, no timer is
            // created, and samples come only through ExecuteByTopApChange.
            if (DataBaseHelper.GetDataCount() < PowerPredictConfig.Instance.l_Initial2_data)
            {
                // The interval is l_polling_duration_time seconds; for example, 60 gives 60000 ms.
                timer = new Timer(TimeSpan.FromSeconds(PowerPredictConfig.Instance.l_polling_duration_time).TotalMilliseconds);//非AC期间采集电池数据的周期
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DurationManager.Instance.UpdateTime();
                // Stopping during the work keeps ticks from overlapping when one pass takes longer
                // than the interval; the finally block restarts the timer.
                timer?.Stop();
                ScanAllAppInfo();
                TransformAppInfo();
                CombinedAndInsertData();
            }
            finally
            {
                // If ScanAllAppInfo reached the row threshold during this pass, timer is now null,
                // so nothing restarts and timed sampling ends for good.
                timer?.Start();
            }
        }


        /// <summary>
        /// 定时从ga获取数据并上报
        /// </summary>
        public void GaReport()
        {
            GAAppCollection.Instance.UpdateApps(null);
        }

        /// <summary>
        /// Runs the same pipeline as a timer tick on a pool thread, but blocks on Wait and contains
        /// no await, so the returned task is already complete when the caller gets it.
        /// </summary>
        public async Task ExecuteByTopApChange()
        {
            Logger.Log(Logger.LogSeverity.Info, "ExecuteByGa begin");
            try
            {
                var t = Task.Run(() =>
                {
                    DurationManager.Instance.UpdateTime();
                    ScanAllAppInfo();
                    TransformAppInfo();
                    CombinedAndInsertData();
                });
                // Wait wraps any exception from the pipeline in an AggregateException, which the
                // catch below logs; most steps catch their own errors first.
                t.Wait();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"ExecuteByGa has an exception :{ex.Message}");
            }
        }

        /// <summary>
        /// 特殊apps在nsgi表格式格式下的字段名非法，转换为合法的表名
        /// </summary>
        private void TransformSpecailAppName(List<AllApp> allApps)
        {
            for (int i = 0; i < allApps.Count; i++)
            {
                // ori_name keeps the raw name, which CombinedAndInsertData writes into the stored
                // JSON, while app_name is rewritten into a valid identifier.
                allApps[i].ori_name = allApps[i].app_name;
                allApps[i].app_name = SpecailAppNameConverter.Instance.ConvertToValidVariableName(allApps[i].app_name);
                // Adds the CPU time of every process id in the app, each rounded to two places.
                // For example, 1.234 s and 0.5 s add 1.73 to the existing total. Processes that
                // have exited or deny access are skipped.
                foreach (int id in allApps[i].ids)
                {
                    try
                    {
                        allApps[i].total_process_time += Math.Round(System.Diagnostics.Process.GetProcessById(id).TotalProcessorTime.TotalSeconds, 2);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void ScanAllAppInfo()
        {
            try
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "ScanAllAppInfo begin.");
                // The response carries the app list as a JSON string in allAppJson, so the text is
                // deserialized twice.
                var result = RpcAgentHelper.Instance.MakeRequest("app", "get_apps");
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "get_apps return rs");
                if (!string.IsNullOrEmpty(result))
                {
                    var rs = Newtonsoft.Json.JsonConvert.DeserializeObject<AppResponse>(result);
                    var allApps = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AllApp>>(rs.allAppJson);
                    // Order matters: product names are matched on the raw app_name, before
                    // TransformSpecailAppName rewrites it.
                    allApps = GetProductName(allApps);
                    TransformSpecailAppName(allApps);
                    AIAppCollection.Instance.UpdateApps(allApps);

                    //check is first time call update apps
                    if (GAAppCollection.Instance.curr.Count == 0)
                    {
                        // An empty current list is treated as the first scan, so the full
                        // UpdateApps runs instead of UpdateCurrApps.
                        GAAppCollection.Instance.UpdateApps(allApps);
                    }
                    else
                    {
                        GAAppCollection.Instance.UpdateCurrApps(allApps);
                    }
                }
                else
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{nameof(ScanAllAppInfo)} can not get any apps or others");
                }
                // This check runs on every scan, including scans started by ExecuteByTopApChange,
                // so whichever path first sees the threshold ends timed sampling.
                if (DataBaseHelper.GetDataCount() >= PowerPredictConfig.Instance.l_Initial2_data)
                {
                    timer?.Stop();
                    timer = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"ScanAllAppInfo has an exception :{ex.Message}");
            }
        }

        public List<AllApp> GetProductName(List<AllApp> _allApps)
        {
            List<Process> processes = Process.GetProcesses().ToList();

            for (int i = 0; i < processes.Count; i++)
            {
                try
                {
                    string processName = processes[i].ProcessName;
                    // The match is exact and case-sensitive, and only the first app with that name
                    // is updated. When several processes share a name, each one overwrites that
                    // app's product_name in turn, so the last one wins.
                    var targetApp = _allApps.FirstOrDefault(app => app.app_name.Equals(processName));

                    if (targetApp != null)
                    {
                        string productName = "";
                        string filePath = "";
                        try
                        {
                            // Reading MainModule can throw for processes the caller may not
                            // inspect; the inner catch logs this, and product_name keeps its
                            // previous value.
                            if (processes[i].MainModule != null)
                            {
                                filePath = processes[i].MainModule.FileName;
                            }

                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                            {
                                var vInfo = FileVersionInfo.GetVersionInfo(filePath);

                                if (string.IsNullOrEmpty(productName))
                                {
                                    productName = vInfo.ProductName;
                                }

                                if (string.IsNullOrEmpty(productName))
                                {
                                    productName = vInfo.LegalCopyright;
                                }
                            }

                            // When no executable path is found, product_name is set to an empty
                            // string.
                            targetApp.product_name = productName;
                        }
                        catch (Exception ex)
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "get app_path fail：" + processName + " " + ex.Message);
                        }
                    }
                }
                catch (System.UnauthorizedAccessException)
                {
                }
                catch (System.InvalidOperationException)
                {
                    // The process exited while the list was read.
                }
            }

            return _allApps;
        }

        /// <summary>
        /// 转换ap数据
        /// </summary>
        private void TransformAppInfo()
        {
            try
            {
                //ai取值分析和计算
                AIAppCollection.Instance.ExecuteCaculateAndSort();
                // The AI collection is processed first. An exception there skips the GA step, and
                // it is logged only at Info level.
                GAAppCollection.Instance.ExecuteCaculateAndSort();
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{nameof(TransformAppInfo)} end");
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"TransformAppInfo has an exception :{ex.Message}");
            }

        }

        /// <summary>
        /// 将所有数据组合起来插入数据库
        /// </summary>
        public void CombinedAndInsertData()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "CombinedData begin");
            try
            {
                // A row is skipped when either list is empty or no foreground process is found.
                // The dictionary is still built, and the row count and prediction steps still run.
                bool skip_insert = false;
                //收集信息
                var dic = GaParamHelper.Instance.CollectSpecialGaParam();
                //取值后分析&计算列表
                var first_data_list = AIAppCollection.Instance.first_way.Select(v => new IApp
                {
                    app_name = v.ori_name,
                    total_process_time = v.total_process_time,
                    cpu_usage_of_diff = v.cpu_usage_of_diff,
                    is_app = v.is_app
                });
                var second_data_list = AIAppCollection.Instance.second_way.Select(v => new IApp
                {
                    app_name = v.ori_name,
                    total_process_time = v.total_process_time,
                    cpu_usage_of_diff = v.cpu_usage_of_diff,
                    is_app = v.is_app
                });

                // Both lists are deferred queries, so serializing, Count() and Sum each enumerate
                // first_way or second_way again.
                string first_json_str = Newtonsoft.Json.JsonConvert.SerializeObject(first_data_list);
                string second_json_str = Newtonsoft.Json.JsonConvert.SerializeObject(second_data_list);

                // Sum of second-way CPU deltas rounded to the configured digits; for example,
                // 10.126 and 5 with digits 2 give 15.13.
                double total_usage_rate = Math.Round(second_data_list.Sum(v => v.cpu_usage_of_diff), PowerPredictConfig.Instance.digits);
                if (first_data_list == null || first_data_list.Count() == 0
                || second_data_list != null && second_data_list.Count() == 0)
                {
                    // Empty strings are still stored, so the dictionary has every key even when
                    // the insert is skipped.
                    first_json_str = string.Empty;
                    second_json_str = string.Empty;
                    skip_insert = true;
                }

                string ap_name = TopAppInformation.Instance.GetActiveWindowProcessName();

                if (string.IsNullOrEmpty(ap_name))
                {
                    skip_insert = true;
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"top_ap_name is null");
                }

                // Keys get an "@" prefix. Add throws if CollectSpecialGaParam already returned the
                // same key; the catch below logs that, and the whole sample is dropped.
                dic.Add("@" + Constant.first_key, first_json_str);
                dic.Add("@" + Constant.second_key, second_json_str);

                dic.Add("@" + Constant.energy_consumption_rate_key, AIAppCollection.Instance.GetEnergyConsumptionRate().ToString());
                dic.Add("@" + Constant.total_memory_working_key, AIAppCollection.Instance.GetTotalMemoryWorking().ToString());
                dic.Add("@" + Constant.executed_ap_num_key, AIAppCollection.Instance.GetExecuteApNum().ToString());

                dic.Add("@" + Constant.wireless_received_rate_key, wirelessPerformanceCounter.NewValue().ToString());
                dic.Add("@" + Constant.wired_received_rate_key, wirePerformanceCounter.NewValue().ToString());
                dic.Add("@" + Constant.ssd_hdd_acess_rate_key, fixPhysicDiskCounter.NewValue().ToString());
                dic.Add("@" + Constant.ap_changed_num_key, TopAppInformation.Instance.GetApChangeNumber());
                dic.Add("@" + Constant.top_ap_name_key, ap_name);
                dic.Add("@" + Constant.usb_acess_rate_key, externalDiskCounter.NewValue().ToString());
                dic.Add("@" + Constant.max_input_delay_key, maxInputDelayCounter.NewValue().ToString());

                dic.Add("@" + Constant.win_estimated_runtime_end_key, PowerModeHelper.Instance.GetLongBatteryBeforeTime().ToString());
                dic.Add("@" + Constant.ap_estimated_runtime_end_key, PowerModeHelper.Instance.GetLongBatteryAfterTime().ToString());

                // On AC power the method returns once the sample is built. Nothing is inserted,
                // the cached count is not refreshed, no training or prediction starts, and the
                // closing log line is not written.
                if (Evritra.Devices.PowerStatus.PowerLineStatus == Evritra.Devices.PowerLineStatus.Online)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "CombinedData AC Online.");
                    return;
                }

                if (!skip_insert)
                {
                    DataBaseHelper.InsertDataToPredictDb(dic);
                }

                int rowCounts = DataBaseHelper.GetDataCount();
                LearnigCompletedDataCount = rowCounts;
                // The training flag is set only once: when the count reaches l_Initial1_data while
                // the flag is still 0. For example, with a threshold of 50, the sample that brings
                // the count to 50 sets l_start_training to 1.
                if (rowCounts >= PowerPredictConfig.Instance.l_Initial1_data && PowerPredictConfig.Instance.l_start_training == 0)
                {
                    PowerPredictConfig.Instance.SetValue("l_start_training", 1);
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "ScanAllAppInfo Start AI Train");
                }

                // Prediction runs in the background without being awaited, and only when the count
                // is strictly above l_Initial2_data. With a threshold of 100 it needs 101 rows,
                // while the timer already stops at 100.
                Task.Run(() =>
                {
                    if (rowCounts > PowerPredictConfig.Instance.l_Initial2_data)
                    {
                        AIPredict.PrePredict(false);
                    }
                });
            }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"CombinedData has an exception :{e.Message}");
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "CombinedData end.");
        }
    }
}
