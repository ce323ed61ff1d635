/*
 * Estimates how much energy each app, service and recorded setting uses, working from the last few
 * stored usage samples, by one of two routes: stored linear weights, or an ONNX model run on an
 * NPU. PrePredict can first refresh the model over a named pipe. It then tries PredictByNpu when
 * an NPU is available and falls back to Predict whenever that returns false. Both routes merge the
 * samples in GetMergePredictDatas and scale them in ScaleByCoeffcient. Each then computes every
 * factor's rate and ratio, adds special apps, sorts the list by type, saves it as JSON and passes
 * it to a UI callback. The static advice_results and advice_infer_time keep the latest run for the
 * instance getters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.IO;
using System.Net.NetworkInformation;
using PowerPredictLib.Helper;
using StartMenuScanner;
using Logging;
using System.Diagnostics;
using PowerPredictLib.Processes;
using System.Data;
using CALTETIXDataCollectionLib.Helper;
using PowerPredictLib.TrainDebugger;
using PowerPredictLib.NPU;

namespace PowerPredictLib.Train
{
    public class AIPredict
    {
        /// <summary>
        /// Settable shared instance; every member it reaches reads static state, so any instance
        /// sees the same latest results.
        /// </summary>
        public static AIPredict Instance { get; set; } = new AIPredict();
        /// <summary>
        /// Milliseconds from the start of the last run that reached its end; an early return or
        /// exception leaves the previous value.
        /// </summary>
        private static double advice_infer_time = 0;
        /// <summary>
        /// Cleared and refilled by SetAdviceResults; GetAdviceResults hands out this same list
        /// object, so a holder of it sees later runs overwrite its contents.
        /// </summary>
        private static List<PredictResult> advice_results = new List<PredictResult>();
        /// <summary>
        /// With reloadOnnxFile true, asks the pipe peer to update the weights before predicting;
        /// the prediction itself runs either way.
        /// </summary>
        public static void PrePredict(bool reloadOnnxFile = false)
        {
            try
            {
                Logger.Log(Logger.LogSeverity.Info, $"PrePredict Begin reloadOnnxFile:{reloadOnnxFile}.");
                //更新onnx文件
                if(reloadOnnxFile)
                {
                    // Each SendMessage task is waited on synchronously through Result, and &&
                    // means the update message is sent only if the heartbeat returned true.
                    if (NamePipe.Instance.SendMessage(Constant.NPU_ARGUMENT_HEARTBEAT).Result && NamePipe.Instance.SendMessage(Constant.NPU_ARGUMENT_UPDATEWEIGHT).Result)
                    {
                        OnnxModel.Instance.LoadOnnxModel();
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Warning, "Update Onnx Fail Or NamePipe Error.");
                        // With reloadOnnxFile still true, the reload at 49 is skipped, so any
                        // reload after this Dispose is left to the IsModelValid check inside
                        // PredictByNpu.
                        OnnxModel.Instance.Dispose();
                    }
                }

                TrainDebugInfo.create_log_dir_only_predict();
                if (NPUHelper.IsNpuAvailable())
                {
                    if (!reloadOnnxFile && !OnnxModel.Instance.IsModelValid())
                    {
                        OnnxModel.Instance.LoadOnnxModel();
                    }
                    // PredictByNpu catches its own exceptions and returns false on every early
                    // exit, so this fallback covers missing coefficients, empty model output and
                    // thrown errors alike.
                    if (!PredictByNpu())
                    {
                        Logger.Log(Logger.LogSeverity.Debug, "PredictByNpu fail, try Predict!");
                        Predict();
                    }
                }
                else
                {
                    Predict();
                }
               
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "PrePredict Has An Excetion: " + e.Message);
            }

        }

        /// <summary>
        /// Linear route: power_all = constant + Σ(scaled usage × weight) over factors that have a
        /// learned weight. Example: constant 2, A scaled 10 with weight 0.3 gives 3, B scaled 5
        /// with weight 0.4 gives 2, so power_all = 7. A's energy_percent is 3/(7−3) = 0.75 and B's
        /// is 2/(7−2) = 0.4.
        /// </summary>
        public static void Predict()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                //合并调用保存下来的数据
                Logger.Log(Logger.LogSeverity.Info, "Predict Begin.");
                var merge_predict_datas = GetMergePredictDatas();
                //加载系数
                var coeffcientList = LoadCoeffcientList();
                // No coefficients means no save and no callback; the advice results and the timing
                // keep their previous values.
                if (coeffcientList.Count == 0)
                {
                    return;
                }
                //缩放merge_predict_datas
                ScaleByCoeffcient(merge_predict_datas, coeffcientList);
                //加载权重
                var weights = GetBestWeights();
                //计算
                var results = new List<PredictResult>();
                // The indexer throws KeyNotFoundException when the constant key is absent, for
                // example when GetBestWeights found no learning information and returned an empty
                // dictionary; the catch at 141 logs it.
                var constant = weights[Constant.constant_key];
                var power_all = constant;
                foreach (var allApp in merge_predict_datas)
                {
                    var app_name = allApp.app_name;
                    // Merged factors without a learned weight are left out of the results
                    // entirely, and their usage does not add to power_all.
                    if (weights.ContainsKey(app_name))
                    {
                        var weight = weights[app_name];
                        //计算程序名，程序系数，程序实际能耗，程序预测能耗 写到传数据
                        var result = new PredictResult();
                        result.factor = allApp.app_name;
                        result.coeffcient = allApp.coeffcient;
                        result.diff_after_coff = allApp.cpu_usage_of_diff_after_coeffcient;
                        result.is_app = allApp.is_app;
                        result.type = GetAppType(result.factor);
                        // Stores the weight on the merged entry as well, which is what the debug
                        // dump at 134 receives.
                        allApp.weight = weight;
                        result.predict_energy_rate = allApp.cpu_usage_of_diff_after_coeffcient * weight;
                        power_all += result.predict_energy_rate;
                        results.Add(result);
                    }
                }
                Logger.Log(Logger.LogSeverity.Info, $"power_all : {power_all}.");
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    // The denominator excludes the factor's own rate, so energy_percent is the
                    // factor's ratio to everything else, not its share of the total; it can exceed
                    // 1.
                    var denominator = power_all - result.predict_energy_rate;
                    result.energy_percent = Math.Round(result.predict_energy_rate / denominator, PowerPredictConfig.Instance.digits);
                    result.predict_all = power_all;
                }
                // Called before AddSpecialApp, so the advice list holds the constant plus the
                // computed factors but not the zero-rate special entries.
                SetAdviceResults(constant, results);
                AddSpecialApp(results, power_all);
                var predict_datas = new List<PredictResult>();
                // Final order groups Other, then APP, then Broswer, then Service, each sorted by
                // descending energy_percent; special apps appended above fall into their type's
                // group.
                var other_datas = results.Where(v => v.type == AppType.Other).OrderByDescending(v => v.energy_percent).ToList();
                var app_datas = results.Where(v => v.type == AppType.APP).OrderByDescending(v => v.energy_percent).ToList();
                var browser_datas = results.Where(v => v.type == AppType.Broswer).OrderByDescending(v => v.energy_percent).ToList();
                var service_datas = results.Where(v => v.type == AppType.Service).OrderByDescending(v => v.energy_percent).ToList();
                predict_datas.AddRange(other_datas);
                predict_datas.AddRange(app_datas);
                predict_datas.AddRange(browser_datas);
                predict_datas.AddRange(service_datas);

                TrainDebugInfo.predict_data_and_predict_value(merge_predict_datas, app_datas);
                SavePredictResults(predict_datas);
                //UI线程执行回调函数
                PowerPredictLib.Helper.BatteyAIToolHelper.Instance.PredictInvoke(predict_datas);
                // Set only after the callback returns without throwing.
                advice_infer_time = sw.Elapsed.TotalMilliseconds;
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Predict Has An Excetion: " + e.Message);
            }
            finally
            {
                sw.Stop();
            }
            Logger.Log(Logger.LogSeverity.Info, "Predict End.");
        }

        //本函数中的异常这里就捕获了，外层就不用捕获了
        public static bool PredictByNpu()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            bool predicted = false;
            try
            {
                //合并调用保存下来的数据
                Logger.Log(Logger.LogSeverity.Info, "PredictByNpu Begin.");
                var merge_predict_datas = GetMergePredictDatas();
                //加载系数
                var coeffcientList = LoadCoeffcientList();
                if (coeffcientList.Count == 0)
                {
                    // Returning false here makes PrePredict run Predict, which loads the same
                    // empty coefficient list and returns too.
                    return predicted;
                }
                //缩放merge_predict_datas
                ScaleByCoeffcient(merge_predict_datas, coeffcientList);
                //计算

                if (!OnnxModel.Instance.IsModelValid())
                {
                    OnnxModel.Instance.LoadOnnxModel();
                }
                //每个核特征按顺序对应每个应用名称
                var _feature_names = OnnxModel.Instance.GetFeatureNames();
                Dictionary<string, double> weights = new Dictionary<string, double>();

                // Dictionary.Add throws on a repeated feature name; the catch at 253 then makes
                // the method return false.
                _feature_names.ForEach(v => weights.Add(v, 0));
                //赋值数据
                foreach (var allApp in merge_predict_datas)
                {
                    var app_name = allApp.app_name;
                    if (_feature_names.Contains(app_name))
                    {
                        // If an app entry and a process entry share a name, the later one in merge
                        // order sets the input value.
                        weights[app_name] = allApp.cpu_usage_of_diff_after_coeffcient;
                    }
                }
                // This can only be empty when the model reports no feature names, since every name
                // was added at 180.
                if (weights.Count == 0)
                {
                    Logger.Log(Logger.LogSeverity.Warning, "weight's length is 0.");
                    return predicted;
                }

                //对应特征值排序的数组
                var data = weights.Select(v => v.Value).ToArray();

                var results = new List<PredictResult>();
                var _results = OnnxModel.Instance.Run(data);
                if (_results.Count == 0)
                {
                    Logger.Log(Logger.LogSeverity.Warning, "_results's length is 0, run npu fail.");
                    return predicted;
                }
                var power_all = _results[0];
                // The constant is only logged and put into the advice list; it does not enter
                // power_all, which comes from the model.
                var constant = OnnxModel.Instance.GetWeight(0);
                Logger.Log(Logger.LogSeverity.Info, $"power_all : {power_all},constant:{constant}.");
                foreach (var allApp in merge_predict_datas)
                {

                    var app_name = allApp.app_name;
                    // Merged entries whose names are not model features get no result, the same as
                    // a missing weight on the linear route.
                    if (_feature_names.Contains(app_name))
                    {
                        var result = new PredictResult();
                        result.factor = allApp.app_name;
                        result.coeffcient = allApp.coeffcient;
                        result.diff_after_coff = allApp.cpu_usage_of_diff_after_coeffcient;
                        result.is_app = allApp.is_app;
                        result.type = GetAppType(result.factor);
                        // Offset by one because index 0 holds the total. With features [a, b] and
                        // output [9, 4, 3], b's rate is 3 and its energy_percent is 3/(9−3) = 0.5.
                        result.predict_energy_rate = _results[_feature_names.IndexOf(app_name) + 1];
                        results.Add(result);
                    }
                }
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    var denominator = power_all - result.predict_energy_rate;
                    result.energy_percent = Math.Round(result.predict_energy_rate / denominator, PowerPredictConfig.Instance.digits);
                    result.predict_all = power_all;
                }
                SetAdviceResults(constant, results);
                AddSpecialApp(results, power_all);
                var predict_datas = new List<PredictResult>();
                var other_datas = results.Where(v => v.type == AppType.Other).OrderByDescending(v => v.energy_percent).ToList();
                var app_datas = results.Where(v => v.type == AppType.APP).OrderByDescending(v => v.energy_percent).ToList();
                var browser_datas = results.Where(v => v.type == AppType.Broswer).OrderByDescending(v => v.energy_percent).ToList();
                var service_datas = results.Where(v => v.type == AppType.Service).OrderByDescending(v => v.energy_percent).ToList();
                predict_datas.AddRange(other_datas);
                predict_datas.AddRange(app_datas);
                predict_datas.AddRange(browser_datas);
                predict_datas.AddRange(service_datas);

                TrainDebugInfo.predict_data_and_predict_value(merge_predict_datas, app_datas);
                SavePredictResults(predict_datas);
                //UI线程执行回调函数
                PowerPredictLib.Helper.BatteyAIToolHelper.Instance.PredictByNpuInvoke(predict_datas);
                // If the callback throws, predicted stays false and PrePredict runs Predict on the
                // same data.
                predicted = true;
                advice_infer_time = sw.Elapsed.TotalMilliseconds;
                
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "PredictByNpu Has An Excetion: " + e.Message);
            }
            finally
            {
                sw.Stop();
            }
            Logger.Log(Logger.LogSeverity.Info, "PredictByNpu End.");
            return predicted;
        }

        /// <summary>
        /// Adds a zero-rate entry for each special app unless a non-service result of that name
        /// already exists. A Service-typed match still gets an extra entry. Any exception is
        /// swallowed, keeping the entries added so far.
        /// </summary>
        private static void AddSpecialApp(List<PredictResult> results, double power_all)
        {
            try
            {
                // Walks the list backwards, so entries are appended in reverse. Because
                // OrderByDescending is stable, that order survives among equal energy_percent
                // values.
                for (int i = SpecialAppManager.special_apps.Count - 1; i >= 0; --i)
                {
                    var special_app = SpecialAppManager.special_apps[i];
                    var result = results.Where(v => v.factor == special_app.processName).FirstOrDefault();
                    if (result != null && result.type != AppType.Service)
                    {
                        continue;
                    }
                    var newResult = new PredictResult();
                    newResult.factor = special_app.processName;
                    newResult.coeffcient = 0;
                    newResult.diff_after_coff = 0;
                    newResult.is_app = true;
                    newResult.type = GetAppType(newResult.factor);
                    newResult.predict_energy_rate = 0;
                    newResult.predict_all = power_all;
                    results.Add(newResult);
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Checks run in priority order: a recorded column name is Other, an exact browser process
        /// name is Broswer, the service marker anywhere in the name is Service, and anything else
        /// is APP. Matching is case-sensitive, so "Chrome" counts as APP.
        /// </summary>
        private static AppType GetAppType(string factor)
        {
            if(Constant.colums.Contains(factor))
            {
                return AppType.Other;
            }
            if (factor.Equals("msedge") || factor.Equals("chrome") || factor.Equals("firefox"))
            {
                return AppType.Broswer;
            }
            if(factor.Contains("$CALTETIX_SERVICE$"))
            {
                return AppType.Service;
            }
            return AppType.APP;
        }
        public static void SavePredictResults(List<PredictResult> results)
        {
            try
            {
                // The same file is overwritten on every run.
                string PredictResultsPath = UserFolderHelper.GetLocalAppDataPath() + StartMenuScanner.StartMenuScanner.EnvironmentPath.NECPCSettingsBatteryAIDir2 + "\\" + Constant.predict_file_name;
                // Indented JSON, with ForcePlainDoubleConverter applied to every double in the
                // results.
                JsonSerializerSettings Setting = new JsonSerializerSettings() { Converters = { new ForcePlainDoubleConverter() }, Formatting = Formatting.Indented };
                File.WriteAllText(PredictResultsPath, JsonConvert.SerializeObject(results, Setting));

                // The ?? "" turns a null debug directory into a failed Exists check, so no copy is
                // attempted.
                if (Directory.Exists(TrainDebugInfo.predict_dir ?? ""))
                {
                    File.Copy(PredictResultsPath, TrainDebugInfo.predict_dir + "\\" + Constant.predict_file_name, true);
                }
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "SavePredictResults Has An Excetion: " + e.Message);
            }
        }
        /// <summary>
        /// Parses the "Coeffcient" JSON column of the last row returned. An empty list comes back
        /// when there are no rows or when the query or parsing throws.
        /// </summary>
        public static List<CoeffcientDict> LoadCoeffcientList()
        {
            Logger.Log(Logger.LogSeverity.Info, "LoadCoeffcientList begin.");
            var coeffcientList = new List<CoeffcientDict>();
            try
            {
                var coeffcients = DataBaseHelper.GetLastCoeffcientData();
                if (coeffcients.Count() > 0)
                {
                    coeffcientList = JsonConvert.DeserializeObject<List<CoeffcientDict>>(coeffcients.Last()["Coeffcient"].ToString());
                }
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "SaveCoeffcientList Has An Excetion: " + e.Message);
            }
            return coeffcientList;
        }
        /// <summary>
        /// Returns the first CSV field of each line as a key with value 0. A missing file gives an
        /// empty dictionary, and a repeated key throws, leaving the keys read before it.
        /// </summary>
        public static Dictionary<string, double> GetBestWeightsFromFile()
        {
            Dictionary<string, double> weights = new Dictionary<string, double>();
            try
            {
                string updatedWeightFile = Constant.PYTHON_POWERPREDICTION_MODEL_WORK_PATH + "\\AIPowerWeightUpdate.csv";
                //如果权重文件不存在，返回空Dictionary
                if (!File.Exists(updatedWeightFile))
                {
                    return weights;
                }
                using (StreamReader weightReader = new StreamReader(updatedWeightFile))
                {
                    string line;
                    while (!weightReader.EndOfStream)
                    {
                        line = weightReader.ReadLine();
                        string[] fields = line.Split(',');
                        weights.Add(fields[0], 0);//权重不重要了
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetBestWeightsFromFile Has An Excetion: " + e.Message);
            }
            return weights;
        }
        /// <summary>
        /// The stored "Weight" JSON is a list of one-entry dictionaries and is flattened into one
        /// map; for a repeated name the first value wins. With no learning information, or on a
        /// parse error, the result is empty or partial.
        /// </summary>
        public static Dictionary<string, double> GetBestWeights()
        {
            Dictionary<string, double> weights = new Dictionary<string, double>();
            try
            {
                var bestLearningInformation = DataBaseHelper.GetBestLearningInformation();
                if (bestLearningInformation == null)
                {
                    return weights;
                }
                foreach (var weight in JsonConvert.DeserializeObject<List<Dictionary<string, double>>>(bestLearningInformation["Weight"].ToString()))
                {
                    // An empty element yields a default pair with a null key; ContainsKey(null)
                    // then throws, and the catch returns what was collected.
                    if(!weights.ContainsKey(weight.FirstOrDefault().Key))
                    {
                        weights.Add(weight.FirstOrDefault().Key, weight.FirstOrDefault().Value);
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetBestWeights Has An Excetion: " + e.Message);
            }
            return weights;
        }
        /// <summary>
        /// Blends the fetched rows into one list: each row's usage is multiplied by the weight for
        /// its position and summed per factor. Rows whose app-list JSON is empty or deserializes to
        /// null are skipped, but they still use up their position's weight.
        /// </summary>
        public static List<AllApp> GetMergePredictDatas()
        {
            List<AllApp> merge_predict_datas = new List<AllApp>();
            try
            {
                var ori_predict_datas = DataBaseHelper.GetLastFewPredictDatas();
                Logger.Log(Logger.LogSeverity.Info, $"GetMergePredictDatas ori_predict_datas:{ori_predict_datas.Count}");
                for (int i = 0; i < ori_predict_datas.Count; i++)
                {
                    var data = ori_predict_datas[i];
                    var top_app_list = data[Constant.first_key].ToString();
                    var all_app_list = data[Constant.second_key].ToString();
                    if(string.IsNullOrEmpty(top_app_list) || string.IsNullOrEmpty(all_app_list))
                    {
                        continue;
                    }
                    var top_app_datas = JsonConvert.DeserializeObject<List<AllApp>>(top_app_list);
                    var all_app_datas = JsonConvert.DeserializeObject<List<AllApp>>(all_app_list);

                    if (top_app_datas == null || all_app_datas == null)
                    {
                        continue;
                    }
                    // Row 0 gets 0.5, row 1 gets 0.3, row 2 gets 0.2, and any row after that gets
                    // 0.5 again. Example: one factor at 10, 20 and 30 in rows 0 to 2 merges to 5 +
                    // 6 + 6 = 17.
                    double weight = 0.5;
                    if (i == 1) weight = 0.3;
                    if (i == 2) weight = 0.2;

                    //合并自定义列
                    foreach (var colum in Constant.colums)
                    {
                        try
                        {
                            // Columns holding the app lists, the top-app name and the energy rate
                            // are not merged as numeric features.
                            if(colum == Constant.top_ap_name_key || colum == Constant.first_key || colum == Constant.second_key
                                || colum == Constant.energy_consumption_rate_key)
                            {
                                continue;
                            }
                            // The on/off text is written back into the row as "1" or "0" so that
                            // double.Parse below succeeds.
                            if("on" == data[colum].ToString())
                            {
                                data[colum] = "1";
                            }
                            if ("off" == data[colum].ToString())
                            {
                                data[colum] = "0";
                            }
                            // Custom columns are matched by name alone; apps below are matched by
                            // name and is_app.
                            var have_custom_app = merge_predict_datas.Where(v => v.app_name == colum).FirstOrDefault();
                            if (have_custom_app != null)
                            {
                                // The per-column catch skips only this column when the value is
                                // missing or cannot be parsed as a number.
                                have_custom_app.cpu_usage_of_diff += (double.Parse(data[colum].ToString()) * weight);
                            }
                            else
                            {
                                var new_custom_app = new AllApp()
                                {
                                    app_name = colum,
                                    cpu_usage_of_diff = double.Parse(data[colum].ToString()) * weight,
                                    is_custom = true
                                };
                                merge_predict_datas.Add(new_custom_app);
                            }
                        }
                        catch(Exception)
                        {
                            
                        }
                    }

                    //合并第一名三名
                    var union_datas = top_app_datas.Concat(all_app_datas).GroupBy(v => new { v.app_name, v.is_app }).Select(g => g.First()).OrderBy(v => v.app_name).ToList();
                    // The union lists the top-app entries first and de-duplicates on name and
                    // is_app, keeping the first one; a factor in both lists therefore counts once
                    // per row, with its top-list usage.
                    foreach (var query in union_datas)
                    {
                        var app_name = query.app_name;

                        if (!query.is_app)
                        {
                            // Suffix stripping happens after de-duplication, so two process names
                            // that reduce to the same name both add into one merged entry.
                            app_name = BasicProcess.SplitSuffix(app_name);
                        }
                        //三个数据系数合并
                        var have_app = merge_predict_datas.Where(v => v.app_name == app_name && v.is_app == query.is_app).FirstOrDefault();
                        if (have_app != null)
                        {
                            have_app.cpu_usage_of_diff += (query.cpu_usage_of_diff * weight);
                        }
                        else
                        {
                            // Changes only the deserialized copy, which is discarded after this
                            // row; the stored data is untouched.
                            query.cpu_usage_of_diff = query.cpu_usage_of_diff * weight;
                            merge_predict_datas.Add(new AllApp() { app_name = app_name, cpu_usage_of_diff = query.cpu_usage_of_diff , is_app = query.is_app });
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetMergePredictDatas Has An Excetion: " + e.Message);
            }
            return merge_predict_datas;
        }

        /// <summary>
        /// Fills cpu_usage_of_diff_after_coeffcient, the value both routes use. Each app's usage is
        /// multiplied by the coefficient stored for its name, or by 1 if none is stored. Example:
        /// usage 17 with coefficient 0.5 gives 8.5.
        /// </summary>
        public static void ScaleByCoeffcient(List<AllApp> allApps, List<CoeffcientDict> coeffcientList)
        {
            for (int i = 0; i < allApps.Count; ++i)
            {
                AllApp app = allApps[i];
                try
                {
                    // The input-delay factor is log-transformed instead of scaled, and its
                    // coeffcient field is not set. A value of zero skips the log, leaving the
                    // field as it was; a negative value gives NaN.
                    if (Constant.max_input_delay_key.Equals(app.app_name))
                    {
                        if (app.cpu_usage_of_diff != 0)
                        {
                            app.cpu_usage_of_diff_after_coeffcient = Math.Log(app.cpu_usage_of_diff);
                        }
                        continue;
                    }
                    var coeffcientDict = coeffcientList.Where(v => v.app_name == app.app_name).FirstOrDefault();
                    if (coeffcientDict != null)
                    {
                        app.cpu_usage_of_diff_after_coeffcient = app.cpu_usage_of_diff * coeffcientDict.coeffcient;
                        app.coeffcient = coeffcientDict.coeffcient;
                    }
                    else
                    {
                        app.cpu_usage_of_diff_after_coeffcient = app.cpu_usage_of_diff;
                        app.coeffcient = 1;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"ScaleByCoeffcient Has An Excetion: {e.Message}, app_name: {app.ori_name}, is_app:{app.is_app}");
                }
            }
        }
        /// <summary>
        /// 暴露接口：获取推论耗时
        /// </summary>
        /// <returns></returns>
        public double GetPredictAdviceTime()
        {
            // Returns 0 until a run has completed.
            return advice_infer_time;
        }
        /// <summary>
        /// 暴露接口：获取最新的推论结果
        /// </summary>
        /// <returns></returns>
        public List<PredictResult> GetAdviceResults()
        {
            return advice_results;
        }
        /// <summary>
        /// Puts a "Constant" entry first, carrying the constant as its rate, followed by the
        /// computed results in their unsorted order.
        /// </summary>
        private static void SetAdviceResults(double constant, List<PredictResult> results)
        {
            try
            {
                advice_results.Clear();
                advice_results.Add(new PredictResult() { factor = "Constant", predict_energy_rate = constant });
                advice_results.AddRange(results);
            }
            catch(System.Exception e) 
            {
                Logger.Log(Logger.LogSeverity.Error, "SetAdviceResults Has An Excetion: " + e.Message);
            }
        }
    }
}
