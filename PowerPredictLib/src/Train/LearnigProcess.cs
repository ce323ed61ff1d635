/*
 * Cleans power-usage records, picks the apps and processes to model, turns records into numeric
 * rows and fits a ridge-regularized linear regression. FilterRawDatas trims low energy-rate rows,
 * SelectPickUpApps ranks apps from two JSON snapshot columns per record, and GetBaseTrainDatas
 * turns each record into one flat row with a CPU-difference column per picked app.
 * RefreshCoeffcientDict fills the shared static coeffcientList and persists it; GetFilteredList
 * scales and filters rows with that list, so it must run after a refresh. GetCurrentHeader,
 * MakeDataForMatrix and ExaminLinearRegressionL24 then build the header hash, the matrices and the
 * fitted weights. Most failures are logged and swallowed rather than rethrown.
 */
using Logging;
using Newtonsoft.Json;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerPredictLib.Train
{
    public class LearnigProcess
    {
        /// <summary>
        /// Names added to the pick-up list whenever they survive the count threshold, even outside
        /// the top ranks. Matching is exact and case-sensitive on the reduced name, with either
        /// is_app value.
        /// </summary>
        private static List<string> mustAppNames = new List<string>()
        {
            "chrome",
            "msedge",
            "ms-teams",
            "OUTLOOK",
            "EXCEL",
            "POWERPNT",
            "WINWORD",
            "TextInputHost",
        };
        /// <summary>
        /// 过滤原始数据
        /// </summary>
        /// <param name="datas"></param>
        public static void FilterRawDatas(List<Dictionary<string, object>> datas)
        {
            try
            {
                // Parses every row's energy rate; a missing key or unparsable value throws, is
                // logged below, and leaves datas untouched.
                List<double> all_datas = datas.Select(v => double.Parse(v[Constant.energy_consumption_rate_key].ToString()))
                    .OrderBy(v => v).ToList();
                // Interpolated 5th percentile. With 21 rows, h = 0.05 * 20 = 1, so the limit is
                // the second smallest rate and only rows strictly below it are dropped.
                double limit_point = PercentileInc(all_datas, 0.05);
                // The ToList snapshot is required because removing from datas while a live Where
                // query enumerates it would throw.
                foreach (var item in datas.Where(v => double.Parse(v[Constant.energy_consumption_rate_key].ToString()) < limit_point).ToList())
                {
                    // Mutates the caller's list in place; nothing is returned.
                    datas.Remove(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "FilterRawDatas has an exception :" + ex.Message);
            }
        }

        /// <summary>
        /// 挑选出上位30个应用的名称
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static List<PickUpApp> SelectPickUpApps(List<Dictionary<string, object>> datas)
        {
            try
            {
                // Number of entries kept from the ranking by average CPU difference.
                int length = PowerPredictConfig.Instance.l_candidate_para;
                // Keys of the best weights; these names are appended later if they passed the
                // count threshold but missed the top ranks.
                var prior_names = AIPredict.GetBestWeights().Select(v => v.Key).ToList();

                //应用，进程
                List<PickUpApp> counted_apps = new List<PickUpApp>();
                //统计时间断中使用的应用
                foreach (var data in datas)
                {
                    string first_data = data[Constant.first_key].ToString();
                    string second_data = data[Constant.second_key].ToString();
                    // Rows lacking either snapshot are skipped and contribute no counts.
                    if (!string.IsNullOrEmpty(first_data) && !string.IsNullOrEmpty(second_data))
                    {
                        List<AllApp> all_apps_start = JsonConvert.DeserializeObject<List<AllApp>>(data[Constant.first_key].ToString())!;
                        List<AllApp> all_apps_end = JsonConvert.DeserializeObject<List<AllApp>>(data[Constant.second_key].ToString())!;
                        if (all_apps_start != null && all_apps_end != null)
                        {
                            // Grouping the merged snapshots by (name, is_app) counts an app only
                            // once per row even if it appears in both snapshots; the first
                            // occurrence, from the start snapshot when present, supplies
                            // cpu_usage_of_diff.
                            foreach (var item in all_apps_start.Concat(all_apps_end).GroupBy(v => new { name = v.app_name, isapp = v.is_app }).Select(g => g.First()).OrderBy(v => v.app_name).ToList())
                            {
                                //最终显示的应用名
                                string result_name = item.app_name;
                                ////进程名存储的时候删除掉内容量，带进程id的进程名count加载一起
                                if (!item.is_app)
                                {
                                    // Process names are reduced with SplitSuffix, so entries
                                    // reducing to the same name share one counter. Two such
                                    // entries in one row each add to count, so count can exceed
                                    // the row count.
                                    result_name = result_name.SplitSuffix();
                                }
                                // Linear search over the accumulated list; an entry is identified
                                // by reduced name plus is_app.
                                var execute = counted_apps.Where(v => v.app_name == result_name && v.is_app == item.is_app).FirstOrDefault();
                                if (execute != null)
                                {
                                    // Sums CPU difference and occurrences so that
                                    // average_cpu_usage_of_diff can rank entries below.
                                    execute.total_cpu_usage_of_diff += item.cpu_usage_of_diff;
                                    execute.count++;
                                }
                                else
                                {
                                    counted_apps.Add(new PickUpApp
                                    {
                                        app_name = result_name,
                                        is_app = item.is_app,
                                        count = 1,
                                        total_cpu_usage_of_diff = item.cpu_usage_of_diff,
                                    });
                                }
                            }
                        }
                    }
                }
                //应用名的名字个数超过阈值
                counted_apps = counted_apps.Where(v => v.count >= PowerPredictConfig.Instance.datas_limit).ToList();
                //各个时间断中的应用平均
                List<PickUpApp> average_proc = counted_apps.OrderByDescending(v => v.average_cpu_usage_of_diff).Take(length).ToList();
                // Adds each prior name not already selected, matching by name only and taking the
                // first counted entry; a prior name below datas_limit is not added.
                foreach (var key in prior_names)
                {
                    var execute_app = average_proc.Where(v => v.app_name.Equals(key)).FirstOrDefault();
                    if (execute_app == null)
                    {
                        execute_app = counted_apps.Where(v => v.app_name.Equals(key)).FirstOrDefault();
                        if (execute_app != null)
                        {
                            average_proc.Add(execute_app);
                        }
                    }
                }

                // Must names are checked against the list that already includes prior additions,
                // so no name is added twice here.
                foreach (var mustAppName in mustAppNames)
                {
                    var mustApp = counted_apps.Where(v => v.app_name == mustAppName).FirstOrDefault();
                    var hadApp = average_proc.Where(v => v.app_name == mustAppName).FirstOrDefault();
                    if (mustApp != null && hadApp == null)
                    {
                        average_proc.Add(mustApp);
                    }
                }
                // Order of the result: top entries by descending average, then prior-name
                // additions, then must-name additions.
                return average_proc;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "SelectPickUpApps has an exception :" + ex.Message);
            }

            // Any exception above yields an empty selection instead of a partial one.
            return new List<PickUpApp>();
        }

        /// <summary>
        /// 获取基础训练数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetBaseTrainDatas(List<Dictionary<string, object>> datas, List<PickUpApp> pickUpApps)
        {
            // One output row per input record that has both snapshots and converts without error;
            // failing records are logged and skipped.
            List<Dictionary<string, object>> baseTrainDatas = new List<Dictionary<string, object>>();
            //应用，进程
            foreach (var data in datas)
            {
                try
                {
                    Dictionary<string, object> newItems = new Dictionary<string, object>();
                    // ID is copied first so the row can be matched back to its source record.
                    newItems.Add("ID", data["ID"]);
                    string first_data = data[Constant.first_key].ToString();
                    string second_data = data[Constant.second_key].ToString();
                    if (string.IsNullOrEmpty(first_data) || string.IsNullOrEmpty(second_data))
                    {
                        continue;
                    }
                    List<AllApp>? all_apps_start = JsonConvert.DeserializeObject<List<AllApp>>(data[Constant.first_key].ToString()!);
                    List<AllApp>? all_apps_end = JsonConvert.DeserializeObject<List<AllApp>>(data[Constant.second_key].ToString()!);

                    // Unparsable snapshots silently drop the record.
                    if (all_apps_start == null || all_apps_end == null) continue;

                    //矩阵塞0
                    foreach (string colum in Constant.colums)
                    {
                        try
                        {
                            // Copies every configured column except the two snapshots and the top
                            // app name; "on" and "off" become 1 and 0, other values pass through
                            // unchanged. A missing column or duplicate key is ignored by the inner
                            // catch.
                            if (!Constant.first_key.Equals(colum) && !Constant.second_key.Equals(colum) && !Constant.top_ap_name_key.Equals(colum))
                            {
                                object value = data[colum];
                                if ("on" == value.ToString())
                                {
                                    value = 1;
                                }
                                else if ("off" == value.ToString())
                                {
                                    value = 0;
                                }
                                newItems.Add(colum, value);
                            }
                        }
                        catch (Exception) { }
                    }

                    // Presets a 0 column for every picked app so records where the app is absent
                    // still have the full column set.
                    foreach (var item in pickUpApps)
                    {
                        var name = item.app_name;
                        // Add throws when a picked name repeats or equals a copied column; the
                        // outer catch then drops the whole record.
                        newItems.Add(name! + "", 0);
                    }

                    //CPUの差分
                    foreach (var item in all_apps_start.Concat(all_apps_end).GroupBy(v => new { name = v.app_name, isapp = v.is_app }).Select(g => g.First()).OrderBy(v => v.app_name).ToList())
                    {
                        //最終顯示的應用名
                        string result_name = item.app_name;
                        ////進程名存儲的時候刪除掉內容量，帶進程id的進程名count加載一起
                        if (!item.is_app)
                        {
                            result_name = result_name.SplitSuffix();
                        }
                        // Only picked entries with the same is_app flag are written. If two
                        // process entries reduce to one name, the later one in name order
                        // overwrites the earlier instead of summing.
                        if (pickUpApps.Where(v => v.app_name == result_name && v.is_app == item.is_app).FirstOrDefault() != null)
                        {
                            newItems[result_name + ""] = item.cpu_usage_of_diff;
                        }
                    }
                    baseTrainDatas.Add(newItems);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, string.Format("GetBaseTrainDatas has an exception :{0}，ID:{1}", ex.Message, data["ID"]));
                }
            }
            return baseTrainDatas;
        }

        /// <summary>
        /// Shared across calls: RefreshCoeffcientDict clears and refills it, GetFilteredList reads
        /// it. The shown code does not lock it.
        /// </summary>
        public static List<CoeffcientDict> coeffcientList = new List<CoeffcientDict>();

        /// <summary>
        /// Builds one coefficient per column of the first row, excluding ID, top app name and
        /// energy rate, and saves the list even when an error occurs.
        /// </summary>
        public static void RefreshCoeffcientDict(List<Dictionary<string, object>> datas, int last_data_count)
        {
            try
            {
                //clear before 
                coeffcientList.Clear();
                //current
                if (datas.Count > 0)
                {
                    // Column set comes from the first row only; a later row lacking a key makes
                    // that column's parse throw, and the column is logged and left out.
                    foreach (var key in datas[0].Keys)
                    {
                        try
                        {
                            if ("ID".Equals(key) || Constant.top_ap_name_key.Equals(key) || Constant.energy_consumption_rate_key.Equals(key))
                            {
                                continue;
                            }

                            double scale_coeffcient = PowerPredictConfig.Instance.l_scale_limit;
                            // Values must parse as doubles; zeros and negatives are then dropped
                            // so idle rows do not pull the percentile down.
                            var origin = datas.Select(v => double.Parse(v[key].ToString()!)).OrderBy(v => v).ToList();
                            origin = origin.Where(v => v > 0.0).ToList();
                            // A column with no positive value gets a scale of 0 and therefore a
                            // coefficient of 0, but is still recorded.
                            double value_scale = origin.Count == 0 ? 0 : PercentileInc(origin, PowerPredictConfig.Instance.l_coeffcient_scale);
                            double coeffcient = 0;
                            if (value_scale > 0)
                            {
                                double pow_value = Math.Pow(10, PowerPredictConfig.Instance.digits);
                                // Coefficient maps the configured percentile onto l_scale_limit,
                                // floored to digits decimals. For limit 1, scale 3 and digits 2: 1
                                // / 3 * 100 = 33.33, floored to 33, giving 0.33.
                                coeffcient = Math.Floor(scale_coeffcient / value_scale * pow_value) / pow_value;
                            }

                            //当前数据的信息保存
                            coeffcientList.Add(new CoeffcientDict()
                            {
                                app_name = key,
                                value_80 = value_scale,
                                coeffcient = coeffcient,
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "RefreshCoeffcientDict has an exception :" + ex.Message + ",key:" + key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshCoeffcientDict has an exception :" + ex.Message);
            }
            finally
            {
                // Runs after any outcome, so a partial or empty list can be persisted.
                SaveCoeffcientList(coeffcientList, last_data_count);
            }
        }

        /// <summary>
        /// 将系数保存到文本中
        /// </summary>
        /// <param name="coeffcient"></param>
        /// <returns></returns>
        public static void SaveCoeffcientList(List<CoeffcientDict> coeffcient, int last_data_count)
        {
            try
            {
                // Indented JSON of the coefficients, stored together with the data count.
                string content = JsonConvert.SerializeObject(coeffcient, Newtonsoft.Json.Formatting.Indented);
                BasicProcess.SaveCoeffcient(content, last_data_count);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "SaveCoeffcientList Has An Excetion: " + ex.Message);
            }
        }

        /// <summary>
        /// 数据过滤
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static List<Dictionary<string, double>> GetFilteredList(List<Dictionary<string, object>> datas)
        {
            // Each output row maps column names to doubles, with ID stored as "index". A row is
            // kept only if every scaled coefficient column lies within the limits.
            List<Dictionary<string, double>> results = new List<Dictionary<string, double>>();
            //过滤规则
            double uder_limit = PowerPredictConfig.Instance.l_under_limit;
            double upper_limit = PowerPredictConfig.Instance.l_upper_limit;
            double upper_limit2 = PowerPredictConfig.Instance.l_upper_limit2;
            // Columns are taken from the first row in sorted order; later rows must contain them
            // all or that row is logged and skipped.
            if (datas.Count > 0)
            {
                //校验用数据
                List<string> check_headers = datas[0].Keys.OrderBy(v => v).ToList();
                //拿到的数据进行加系数
                foreach (var data in datas)
                {
                    try
                    {
                        // ID must parse as a number because matrix building later matches rows by
                        // this index.
                        Dictionary<string, double> result = new Dictionary<string, double>()
                        {
                            { "index", Convert.ToDouble(data["ID"].ToString()) }
                        };
                        //每个应用基于CPU系数的数值超过最大值的情况
                        bool is_over_limit = false;
                        var headers_app_names = coeffcientList.Select(v => v.app_name).ToList();
                        //有一个所有列的矩阵
                        foreach (var key in check_headers)
                        {
                            // Energy rate is copied unscaled as the regression target.
                            if (Constant.energy_consumption_rate_key.Equals(key))
                            {
                                double energy_consumption_rate = double.Parse(data[key].ToString());
                                result[key] = energy_consumption_rate;
                                continue;
                            }
                            else if (headers_app_names.Contains(key))
                            {
                                //是否超过最大值的判断的，应用超上限2，原始信息超上限
                                double limit_max = upper_limit2;
                                // Configured feature columns use upper_limit; other coefficient
                                // columns, such as app CPU differences, use upper_limit2.
                                if (Constant.colums.Contains(key))
                                {
                                    limit_max = upper_limit;
                                }
                                CoeffcientDict dict = coeffcientList.Where(v => v.app_name == key).FirstOrDefault()!;
                                result[key] = double.Parse(data[key].ToString());
                                // Scaled value = raw * coefficient. With raw 2 and coefficient
                                // 0.33 this gives 0.66, kept when the under limit is at most 0.66
                                // and the upper limit at least 0.66.
                                double new_value = result[key] * dict.coeffcient;
                                if (new_value < uder_limit || new_value > limit_max)
                                {
                                    is_over_limit = true;
                                    // One out-of-range column discards the whole row, so stopping
                                    // early leaves a partial dictionary that is never added.
                                    break;
                                }
                                else
                                {
                                    result[key] = new_value;
                                }
                            }
                            //ID除非
                            else if (!"ID".Equals(key))
                            {
                                // Columns without a coefficient are copied raw; ID is skipped
                                // because "index" already holds it.
                                result[key] = double.Parse(data[key].ToString());
                            }
                        }

                        //級別不同的話，就不要了
                        if (!is_over_limit)
                        {
                            results.Add(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Error, string.Format("GetFilteredList has an exception :{0}， ID:{1}", ex.Message, data["ID"]));
                    }
                }
            }

            if (results.Count > 0)
            {
                // Key list is snapshotted with ToList because the loop removes keys from the
                // dictionaries.
                foreach (var key in results.First().Keys.ToList())
                {
                    try
                    {
                        //其他非冗余列
                        if (!Constant.colums.Contains(key))
                        {
                            //不要的数
                            if (results.Where(v => double.Parse(v[key].ToString()) > 0).Count() < PowerPredictConfig.Instance.datas_limit)
                            {
                                // A column outside Constant.colums that is positive in fewer than
                                // datas_limit rows is removed from every row.
                                results.ForEach(dict => dict.Remove(key));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failure here leaves the key in place and continues.
                        Console.WriteLine();
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a single entry mapping a hash of the concatenated sorted feature names to the
        /// same names; index and energy rate are excluded. An empty list makes it throw.
        /// </summary>
        public static Dictionary<string, List<string>> GetCurrentHeader(List<Dictionary<string, double>> list)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            var headers = list.FirstOrDefault()!.OrderBy(item => item.Key).ToList();
            string key_list = "";
            List<string> names = new List<string>();
            foreach (var item in headers)
            {
                if ("index".Equals(item.Key) || Constant.energy_consumption_rate_key.Equals(item.Key)) continue;
                names.Add(item.Key);
                // Names are joined without a separator before hashing, so the hash depends on
                // their exact sorted order.
                key_list += item.Key;
            }
            string key_result = BasicProcess.MakeHash(key_list);
            result[key_result] = names;
            return result;
        }

        /// <summary>
        /// Builds rows in the column order given by value, with the energy rate always in the last
        /// slot. For value [a, b, rate] a row becomes [a, b, rate]; features missing from a row
        /// become 0.
        /// </summary>
        public static double[][] MakeDataForMatrix(List<string> value, List<Dictionary<string, double>> filteredList)
        {
            double[][] data = new double[filteredList.Count][];
            int i = 0;
            foreach (Dictionary<string, double> item in filteredList)
            {
                // Null entries are skipped without advancing i, leaving null rows at the end of
                // the array.
                if (item != null)
                {
                    data[i] = new double[value.Count];
                    int j = 0;
                    //每一个进程 || 部分
                    foreach (string key in value)
                    {
                        //能耗率
                        if (key == Constant.energy_consumption_rate_key)
                        {
                            // Writes the target to the last slot wherever its key sits in value,
                            // so features fill the other slots in order.
                            data[i][value.Count - 1] = item[key];
                        }
                        else if (key != "index")
                        {
                            //特徴量
                            if (item.ContainsKey(key))
                            {
                                data[i][j] = item[key];
                            }
                            else
                            {
                                //没值就默认为0
                                data[i][j] = 0;
                            }
                            j++;
                        }
                    }
                    i++;
                }
            }
            return data;
        }

        /// <summary>
        /// Emits rows in index order by looking up, for each position 0 to csvData.Count - 1, the
        /// first filtered row whose index equals it. Rows with indices outside that range are not
        /// emitted, and their slots stay null at the end.
        /// </summary>
        public static double[][] MakeDataForMatrix(List<string> value, List<Dictionary<string, double>> filteredList, List<Dictionary<string, List<string>>> csvData)
        {
            double[][] data = new double[filteredList.Count][];
            int i = 0;
            for (int row = 0; row < csvData.Count; row++)
            {
                //S0. 由于能耗属于阶段性上传的，一个ID只能有一个能耗
                var item = filteredList.FirstOrDefault(v => v["index"] == row);
                if (item != null)
                {
                    i++;
                    data[i - 1] = new double[value.Count];
                    int j = 0;
                    //每一个进程 || 部分
                    foreach (string key in value)
                    {
                        //能耗率
                        if (key == Constant.energy_consumption_rate_key)
                        {
                            data[i - 1][value.Count - 1] = item[Constant.energy_consumption_rate_key];
                        }
                        else if (key != "index")
                        {
                            j++;
                            // Unlike the other overload, a missing feature key throws here instead
                            // of defaulting to 0.
                            data[i - 1][j - 1] = item[key];
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Each data row is features followed by the label. For [x1, x2, y] the fit uses [1, x1,
        /// x2] against y and solves w = (XᵀX + λI)⁻¹ Xᵀ y, with the intercept also penalized. It
        /// returns the scores from LinearRegression.RSquared on the validation set and the rounded
        /// weights.
        /// </summary>
        public static (double, double, List<Dictionary<string, double>>) ExaminLinearRegressionL24(double[][] data, double[][] dataValiation, List<string> learningHeaders, double _lambda)
        {
            List<Dictionary<string, double>> results = new List<Dictionary<string, double>>();
            //所有训练数据进行加1向量化

            int m = data.Count();
            // An empty data array makes this index throw outside the try block.
            int n = data[0].Count();
            double[][] arrayWithOne = LinearRegression.MatrixCreate(m, n + 1);
            //给每一行的第一列赋值为1
            for (int i = 0; i < m; i++)
            {
                arrayWithOne[i][0] = 1;
            }
            //初始化向量
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    arrayWithOne[i][j + 1] = data[i][j];
                }
            }
            //学習用のデータを作成する
            m = arrayWithOne.Count();
            n = arrayWithOne[0].Count();
            // dataSet keeps the leading 1 and the features; the last column becomes labelSet.
            double[][] dataSet = LinearRegression.MatrixCreate(m, n - 1);
            double[][] labelSet = LinearRegression.MatrixCreate(m, 1);
            for (int i = 0; i < m; i++)
            {
                int j = 0;
                for (; j < n - 1; j++)
                {
                    dataSet[i][j] = arrayWithOne[i][j];
                }
                labelSet[i][0] = arrayWithOne[i][j];
            }
            try
            {
                //转置
                double[][] attributeMatrixTranspose = LinearRegression.MatrixTranspose(dataSet);
                //计算dataSet和属性矩阵的积
                double[][] product = LinearRegression.MatrixProduct(attributeMatrixTranspose, dataSet);
                // The identity size equals the original row width, which matches the column count
                // of dataSet after the 1 column replaces the label.
                double[][] lambdaMatrix = LinearRegression.MatrixMulti(LinearRegression.MatrixIdentity(data[0].Count()), _lambda);
                //求得出参数矩阵
                double[] parameter = LinearRegression.MatrixToVector(LinearRegression.MatrixProduct(LinearRegression.MatrixProduct(LinearRegression.MatrixInverse(LinearRegression.MatrixAdd(product, lambdaMatrix)), attributeMatrixTranspose), labelSet));
                var (r2, mae) = LinearRegression.RSquared(dataValiation, parameter);
                //转化成一个字典
                for (int key = 0; key < learningHeaders.Count; key++)
                {
                    Dictionary<string, double> result = new Dictionary<string, double>();
                    if (key == 0)
                    {
                        result["Constant"] = Math.Round(parameter[0], PowerPredictConfig.Instance.digits);
                    }
                    else
                    {
                        result[learningHeaders[key - 1]] = Math.Round(parameter[key], PowerPredictConfig.Instance.digits);
                    }
                    results.Add(result);
                }
                return (r2, mae, results);
            }
            catch (Exception)
            {
                // Any failure in inversion, scoring or mapping returns -1 for both scores together
                // with the weights gathered so far.
                return (-1, -1, results);
            }

        }

        /// <summary>
        /// Inclusive percentile with linear interpolation (as in Excel PERCENTILE.INC). For [10,
        /// 20, 30, 40] at 0.5: h = 1.5, so the result is 20 + 0.5 * 10 = 25.
        /// </summary>
        private static double PercentileInc(List<double> data, double percentile)
        {
            if (data == null || data.Count == 0)
            {
                throw new ArgumentException("Data cannot be empty.");
            }

            if (percentile < 0 || percentile > 1)
            {
                throw new ArgumentException("Percentile must be between 0 and 1.");
            }

            var sortedData = data.OrderBy(x => x).ToArray();
            int n = sortedData.Length;
            double h = percentile * (n - 1);

            int lowerIndex = (int)h;
            double fraction = h - lowerIndex;

            // At percentile 1, h = n - 1 has no upper neighbour, so the maximum is returned
            // directly.
            if (lowerIndex + 1 < n)
            {
                return sortedData[lowerIndex] + fraction * (sortedData[lowerIndex + 1] - sortedData[lowerIndex]);
            }
            else
            {
                return sortedData[lowerIndex];
            }
        }
    }
}
