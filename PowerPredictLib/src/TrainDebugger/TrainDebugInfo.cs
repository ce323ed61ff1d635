/*
 * Writes numbered CSV snapshots of each stage of a training run, and of one prediction, into
 * folders on disk, and does nothing unless the config's dev_mode equals 1. A caller first sets the
 * output folder with create_log_dir or a tool variant: dir for training, predict_dir for
 * prediction. It then calls the stage writers, which put files 1 to 9 in dir and file 10 in
 * predict_dir. add_learn fills the shared static all_learns list, which train_all_information
 * writes out and then clears. Each stage writer wraps its work in a try block that discards
 * exceptions, so a failed stage leaves no file and the caller goes on; the static state has no
 * locking.
 */
using Newtonsoft.Json;
using PowerPredictLib.Helper;
using PowerPredictLib.Processes;
using PowerPredictLib.Train;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PowerPredictLib.TrainDebugger
{
    public class TrainDebugInfo
    {
        /// <summary>
        /// Folder for the training files 1 to 9; every training writer joins it with "/" and a file
        /// name, so it must be set by a create method before those writers run.
        /// </summary>
        public static string dir = string.Empty;
        /// <summary>
        /// Folder for file 10 only; predict_data_and_predict_value is its only reader.
        /// </summary>
        public static string predict_dir = string.Empty;
        /// <summary>
        /// Learning results gathered by add_learn for file 9; create_log_dir and
        /// train_all_information clear it.
        /// </summary>
        public static List<LearningInformation> all_learns = new List<LearningInformation>();

        public static void create_log_dir()
        {
            // Outside dev mode this returns at once, so dir and all_learns keep whatever they held
            // before.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            // Clears results from an earlier run so file 9 of the new folder reports only this
            // run's learns.
            all_learns.Clear();

            // Twelve digits, from two-digit year down to seconds; two calls in the same second
            // give the same name, and CreateDirectory accepts an existing folder, so the second
            // run overwrites the first run's files.
            string dir_name = DateTime.Now.ToString("yyMMddHHmmss");
            // The folder sits under the application's base directory with a "_train" suffix, which
            // keeps it apart from "_predict" folders made in the same second.
            dir = AppDomain.CurrentDomain.BaseDirectory + dir_name + "_train";
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Unlike create_log_dir, this leaves all_learns and dir untouched and only sets
        /// predict_dir.
        /// </summary>
        public static void create_log_dir_only_predict()
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            string dir_name = DateTime.Now.ToString("yyMMddHHmmss");
            predict_dir = AppDomain.CurrentDomain.BaseDirectory + dir_name + "_predict";
            Directory.CreateDirectory(predict_dir);
        }


        /// <summary>
        /// Takes the caller's path as it is, with no timestamp, and does not clear all_learns, so
        /// learns added before this call still reach file 9.
        /// </summary>
        public static void create_lor_dir_for_tool(string path)
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            dir = path;
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Same as create_log_dir_only_predict but with the caller's path instead of a timestamped
        /// folder.
        /// </summary>
        public static void create_log_dir_only_predict_for_tool(string path)
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            predict_dir = path;
            Directory.CreateDirectory(predict_dir);
        }

        public static void add_past_learns(List<LearningInformation> learns)
        {
            // The dev-mode check is repeated here so that outside dev mode the list is not even
            // walked; add_learn checks again for each item.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }
            foreach (var learn in learns)
            {
                add_learn(learn);
            }
        }

        public static void add_learn(LearningInformation learn)
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            // Stores the result of learn.Copy(), not learn itself; add_learn has no try block, so
            // a null learn throws to the caller.
            all_learns.Add(learn.Copy());
        }

        /// <summary>
        /// 全てのデータベースから取得したデータを保存する
        /// </summary>
        /// <param name="datas"></param>
        public static void all_from_database(List<Dictionary<string, object>> datas)
        {
            // Two passes over datas: the first gathers the column names, the second fills one row
            // per record. The two JSON columns are not written as is; their app lists become one
            // column per app name.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                List<string> headers = new List<string>();
                List<Dictionary<string, string>> data_dicts = new List<Dictionary<string, string>>();


                //先にヘッダーを取得
                foreach (var data in datas)
                {
                    // A record that lacks either JSON key throws KeyNotFoundException here; the
                    // catch then skips the whole file, not just that record.
                    string first_way_json = data[Constant.first_key].ToString();
                    string second_way_json = data[Constant.second_key].ToString();

                    List<AllApp> allApps1 = JsonConvert.DeserializeObject<List<AllApp>>(first_way_json);
                    List<AllApp> allApps2 = JsonConvert.DeserializeObject<List<AllApp>>(second_way_json);

                    List<string> app_name1 = allApps1.Select(v => v.app_name).ToList();
                    List<string> app_name2 = allApps2.Select(v => v.app_name).ToList();

                    //出てくるApp
                    foreach (var key in data.Keys)
                    {
                        // The JSON columns are left out of the header because their contents are
                        // spread into per-app columns below; Contains keeps the first-seen order
                        // and drops repeats.
                        if (key != Constant.first_key && key != Constant.second_key &&
                            !headers.Contains(key))
                        {
                            headers.Add(key);
                        }
                    }

                    //Appユーティリティ（CPU）
                    foreach (var key in app_name1)
                    {
                        // An app name equal to a plain key, or found in both lists, shares one
                        // column; in the second pass the last writer wins: plain key, then first
                        // list, then second list.
                        if (!headers.Contains(key))
                        {
                            headers.Add(key);
                        }
                    }

                    //Appユーティリティ (Google Chrome、Microsoft Teams etcの GPU)
                    foreach (var key in app_name2)
                    {
                        if (!headers.Contains(key))
                        {
                            headers.Add(key);
                        }
                    }
                }

                //項目関係なく0で入る
                foreach (var data in datas)
                {
                    // Every header is pre-filled with an empty string so the lookup at the CSV
                    // stage never misses, even for a record that lacks some apps.
                    Dictionary<string, string> splitted_data = new Dictionary<string, string>();

                    foreach (var header_name in headers)
                    {
                        splitted_data.Add(header_name, string.Empty);
                    }

                    string first_way_json = data[Constant.first_key].ToString();
                    string second_way_json = data[Constant.second_key].ToString();

                    List<AllApp> allApps1 = JsonConvert.DeserializeObject<List<AllApp>>(first_way_json);
                    List<AllApp> allApps2 = JsonConvert.DeserializeObject<List<AllApp>>(second_way_json);

                    List<string> app_names = allApps1.Select(v => v.app_name).ToList();
                    List<string> app_names_modern = allApps2.Select(v => v.app_name).ToList();

                    foreach (string key in data.Keys)
                    {
                        // This also copies the two JSON strings into the row; they are never
                        // written, because the header list does not contain them.
                        splitted_data[key] = data[key].ToString();
                    }

                    foreach (var key in app_names)
                    {
                        // If a list names the same app twice, FirstOrDefault returns the first
                        // entry each time, so the first entry's value is written.
                        AllApp obj = allApps1.Where(v => v.app_name == key).FirstOrDefault();
                        // Both app lists write cpu_usage_of_diff, so the second list's columns
                        // carry that same field too.
                        splitted_data[key] = obj == null ? "0" : obj.cpu_usage_of_diff.ToString();
                    }

                    foreach (var key in app_names_modern)
                    {
                        AllApp obj = allApps2.Where(v => v.app_name == key).FirstOrDefault();
                        splitted_data[key] = obj == null ? "0" : obj.cpu_usage_of_diff.ToString();
                    }



                    data_dicts.Add(splitted_data);
                }


                // The header and each row keep a trailing comma here; files 3, 5 and 6 trim it.
                string header = string.Empty;
                List<string> csv_lines = new List<string>();

                foreach (var head in headers)
                {
                    header = header + head + ",";
                }

                csv_lines.Add(header);

                foreach (var data_dict in data_dicts)
                {
                    string data = string.Empty;
                    foreach (var head in headers)
                    {
                        string value = data_dict[head].ToString();
                        // Empty cells, such as an app a record did not list, become "0"; "on" and
                        // "off" become "1" and "0", so each cell is numeric or holds the raw
                        // string.
                        if (value == String.Empty)
                        {
                            value = "0";
                        }

                        if (value == "on")
                        {
                            value = "1";
                        }
                        if (value == "off")
                        {
                            value = "0";
                        }

                        data = data + value + ",";
                    }
                    csv_lines.Add(data);
                }

                // The numeric prefix orders the stage files in the folder; WriteAllLines replaces
                // a file of the same name.
                File.WriteAllLines((dir + "/1_all_from_database.csv"), csv_lines);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// PickUpしたアプリたち
        /// </summary>
        public static void picking_up_apps(List<PickUpApp> pickUpApps)
        {
            // Writes two rows: app names as the header and each app's is_app value beneath, both
            // with a trailing comma. An empty list gives two empty lines.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                List<string> csv_lines = new List<string>();

                string header = string.Empty;
                string data = string.Empty;
                foreach (PickUpApp pickUpApp in pickUpApps)
                {
                    header = header + pickUpApp.app_name + ",";
                    data += string.Format("{0},", pickUpApp.is_app);
                }

                csv_lines.Add(header);
                csv_lines.Add(data);

                File.WriteAllLines((dir + "/2_picking_up_apps.csv"), csv_lines);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// PickUpしたもので絞ったアプリたち
        /// </summary>
        public static void data_filte_by_pick_up(List<Dictionary<string, object>> datas)
        {
            // Same table builder as datas_for_csv_str, but for object values; unlike file 1 the
            // JSON columns are simply dropped, not expanded into apps.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                List<string> headers = new List<string>();
                List<Dictionary<string, string>> data_dicts = new List<Dictionary<string, string>>();



                //先にヘッダーを取得
                foreach (var data in datas)
                {
                    // Headers are the union of all records' keys in first-seen order, so records
                    // with different key sets still line up under one header.
                    foreach (string key in data.Keys)
                    {
                        if (key != Constant.first_key && key != Constant.second_key &&
                            !headers.Contains(key))
                        {
                            headers.Add(key);
                        }
                    }
                }

                foreach (var data in datas)
                {
                    Dictionary<string, string> splitted_data = new Dictionary<string, string>();

                    foreach (var header_name in headers)
                    {
                        splitted_data.Add(header_name, string.Empty);
                    }
                    //格納される
                    foreach (string key in data.Keys)
                    {
                        // Keys a record lacks stay empty strings; no "0" or on/off mapping is done
                        // here, unlike file 1.
                        splitted_data[key] = data[key].ToString();
                    }

                    data_dicts.Add(splitted_data);
                }


                string header = string.Empty;
                List<string> csv_lines = new List<string>();

                foreach (var head in headers)
                {
                    header = header + head + ",";
                }
                // Trims the trailing comma; if no headers were found (empty datas, or only the
                // JSON keys) the header is empty, Substring(0, -1) throws, and the catch skips the
                // file.
                header = header.Substring(0, header.Length - 1);
                csv_lines.Add(header);

                foreach (var data_dict in data_dicts)
                {
                    string data = string.Empty;
                    foreach (var head in headers)
                    {
                        data = data + data_dict[head].ToString() + ",";
                    }
                    // Rows are never empty here because each has one cell per header; this trim
                    // can only fail in the same no-header case.
                    data = data.Substring(0, data.Length - 1);
                    csv_lines.Add(data);
                }

                File.WriteAllLines((dir + "/3_data_filte_by_pick_up.csv"), csv_lines);
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Takes no input and reads the static LearnigProcess.coeffcientList, so the file holds
        /// whatever that list contains when this is called.
        /// </summary>
        public static void apps_coeffcient()
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }
            try
            {
                List<CoeffcientDict> coeffcientDicts = LearnigProcess.coeffcientList;
                List<string> csv_lines = new List<string>();

                string header = string.Empty;
                string data = string.Empty;
                foreach (CoeffcientDict coeffcientDict in coeffcientDicts)
                {
                    header = header + coeffcientDict.app_name + ",";
                    // Header is app names, the second row is each app's coeffcient, in list order.
                    data += string.Format("{0},", coeffcientDict.coeffcient);
                }

                csv_lines.Add(header);
                csv_lines.Add(data);

                File.WriteAllLines((dir + "/4_apps_coeffcient.csv"), csv_lines);
            }
            catch (Exception e) { }
        }
        public static void all_data_for_train(List<Dictionary<string, double>> datas)
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                // If datas_for_csv_str fails it returns an empty list, so an empty file is still
                // written rather than none.
                File.WriteAllLines((dir + "/5_all_data_for_train.csv"), datas_for_csv_str(datas));
            }
            catch (Exception e) { }
        }
        public static void train_validation_datas(List<Dictionary<string, double>> train_datas, List<Dictionary<string, double>> validation_datas, int actual_data_count)
        {
            try
            {
                // The dev-mode check sits inside the try here, which behaves the same as the early
                // return used elsewhere.
                if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

                List<string> train_data_lines = new List<string>();
                List<string> validation_data_lines = new List<string>();

                train_data_lines.AddRange(datas_for_csv_str(train_datas));
                validation_data_lines.AddRange(datas_for_csv_str(validation_datas));

                // actual_data_count goes into the name, e.g. 120 gives 6_train_datas_120.csv and
                // 6_validation_datas_120.csv, so runs with different counts keep separate files.
                File.WriteAllLines(string.Format("{0}/6_train_datas_{1}.csv", dir, actual_data_count), train_data_lines);
                File.WriteAllLines(string.Format("{0}/6_validation_datas_{1}.csv", dir, actual_data_count), validation_data_lines);

            }
            catch (Exception e) { }
        }



        /// <summary>
        /// トレーニングの結果、使用された重みたち
        /// </summary>
        public static void train_best_weights(LearningInformation OptimizedInformation)
        {
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            // A null result is skipped quietly; the check must come before HeaderWeights is read,
            // because that line is outside the try.
            if (OptimizedInformation == null) { return; }

            // Each entry is a dictionary read by its first key and first value, so it is treated
            // as a single name/weight pair.
            List<Dictionary<string, double>> best_model_weights = OptimizedInformation.HeaderWeights;

            try
            {
                List<string> csv_lines = new List<string>();

                string header = "Hash,";
                string data = OptimizedInformation.Hash + ",";
                foreach (var weight in best_model_weights)
                {
                    // An empty weight dictionary makes First throw; the catch then drops the whole
                    // file.
                    header = header + weight.Keys.First() + ",";
                    data += string.Format("{0},", weight.Values.First());
                }

                csv_lines.Add(header);
                csv_lines.Add(data);

                File.WriteAllLines((dir + "/7_best_weights.csv"), csv_lines);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// トレーニングの結果、トップのモデルたち
        /// </summary>
        /// <param name="actual_data_count"></param>
        public static void train_selected_information(int actual_data_count)
        {

            // Lists the models returned by BasicProcess.GetLearningInformations as one row each,
            // under a union of all their weight names.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                List<LearningInformation> finalModels = BasicProcess.GetLearningInformations();

                // With no models no file is written.
                if (finalModels.Count == 0) { return; }

                List<string[]> selected_data = new List<string[]>();
                List<string> headers = new List<string>();

                string header = "Hash,R2,ExpectQ,Q,V,MSE,TotalLearning,Cycle,WeightNum";


                foreach (LearningInformation finalModel in finalModels)
                {
                    // Takes only the first key of each weight dictionary, matching how
                    // train_best_weights reads them.
                    List<string> header_keys = finalModel.HeaderWeights.Select(v => v.Keys.FirstOrDefault()).ToList();
                    headers.AddRange(header_keys);
                }

                // GroupBy keeps each key's first-seen order, so this removes repeats while keeping
                // the order in which models named them.
                headers = headers.GroupBy(v => v).Select(v => v.Key).ToList();


                string key = "Constant";

                // 削除できた場合にのみ、リストの最初に再度追加
                if (headers.Remove(key))
                {
                    headers.Insert(0, key);
                }


                foreach (var head in headers)
                {
                    header = header + "," + head;
                }
                header += ",Created";


                foreach (LearningInformation finalModel in finalModels)
                {
                    // Nine fixed columns (0 to 8), one per header starting at 9, and Created last:
                    // with headers Constant, A, B the array has 13 cells, Constant at 9, B at 11,
                    // Created at 12.
                    string[] data = new string[headers.Count + 10];

                    data[0] = finalModel.Hash;
                    data[1] = finalModel.R2.ToString();
                    data[2] = finalModel.ExpectQ.ToString();
                    data[3] = finalModel.Q.ToString();
                    data[4] = finalModel.V.ToString();
                    data[5] = finalModel.MSE.ToString();
                    data[6] = finalModel.TotalLearning.ToString();
                    data[7] = finalModel.Cycle.ToString();
                    // WeightNum counts the weight entries whose first value is not zero, so zeroed
                    // weights are left out.
                    data[8] = finalModel.HeaderWeights.Where(v => v.Values.FirstOrDefault() != 0).Select(v => v.Keys.FirstOrDefault()).Count().ToString();

                    foreach (string head in headers)
                    {
                        // A model without this weight gets null here and its cell stays empty
                        // until the fill below turns it into "-".
                        var temp = finalModel.HeaderWeights.Where(v => v.Keys.Contains(head)).FirstOrDefault();

                        if (temp != null)
                        {
                            // IndexOf returns the header's own position because headers holds no
                            // repeats after the GroupBy.
                            int index = headers.IndexOf(head);
                            data[index + 9] = temp[head].ToString();
                        }
                    }

                    //最後はモデルができた時間
                    data[data.Length - 1] = finalModel.CreateTime.ToString();

                    // Every empty or unset cell becomes "-" so each row has the same number of
                    // fields as the header.
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (string.IsNullOrEmpty(data[i]))
                        {
                            data[i] = "-";
                        }
                    }


                    selected_data.Add(data);
                }

                List<string> datas = new List<string>();
                datas.Add(header);

                foreach (var data in selected_data)
                {
                    // Cells are joined with ", " while the header uses "," alone, so every cell
                    // after the first starts with a space.
                    string result_str = string.Join(", ", data);
                    datas.Add(result_str);
                }
                File.WriteAllLines(string.Format("{0}/8_train_selected_information_{1}.csv", dir, actual_data_count), datas);

            }
            catch (Exception e) { Console.WriteLine(); }
        }

        /// <summary>
        /// トレーニングの結果、最初にトレーニングされて返ってきたものたち
        /// </summary>
        public static void train_all_information()
        {
            // Same row layout as file 8, but built from all_learns, the results gathered by
            // add_learn since the last clear.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                // Returning here still runs the finally block below, so the list is cleared even
                // when nothing is written.
                if (all_learns.Count == 0) { return; }

                List<string[]> returned_learnings = new List<string[]>();
                List<string> headers = new List<string>();
                string header = "Hash,R2,ExpectQ,Q,V,MSE,TotalLearning,Cycle,WeightNum";

                #region ヘッダーの作成
                foreach (var learning in all_learns)
                {
                    List<string> header_keys = learning.HeaderWeights.Select(v => v.Keys.FirstOrDefault()).ToList();
                    headers.AddRange(header_keys);
                }

                headers = headers.GroupBy(v => v).Select(v => v.Key).ToList();

                string key = "Constant";

                // 削除できた場合にのみ、リストの最初に再度追加
                if (headers.Remove(key))
                {
                    headers.Insert(0, key);
                }


                foreach (var head in headers)
                {
                    header = header + "," + head;
                }
                header += ",Created";
                #endregion

                #region CSV文に変換
                foreach (var learing in all_learns)
                {
                    string[] data = new string[headers.Count + 10];

                    data[0] = learing.Hash;
                    data[1] = learing.R2.ToString();
                    data[2] = learing.ExpectQ.ToString();
                    data[3] = learing.Q.ToString();
                    data[4] = learing.V.ToString();
                    data[5] = learing.MSE.ToString();
                    data[6] = learing.TotalLearning.ToString();
                    data[7] = learing.Cycle.ToString();
                    // Counts weights whose first value is not zero, as in file 8.
                    data[8] = learing.HeaderWeights.Where(v => v.Values.FirstOrDefault() != 0).Select(v => v.Keys.FirstOrDefault()).Count().ToString();

                    foreach (string head in headers)
                    {
                        // Missing weights stay null and become "-" in the fill loop below.
                        var temp = learing.HeaderWeights.Where(v => v.Keys.Contains(head)).FirstOrDefault();

                        if (temp != null)
                        {
                            int index = headers.IndexOf(head);
                            data[index + 9] = temp[head].ToString();
                        }
                    }

                    //最後はモデルができた時間
                    data[data.Length - 1] = learing.CreateTime.ToString();

                    for (int i = 0; i < data.Length; i++)
                    {
                        if (string.IsNullOrEmpty(data[i]))
                        {
                            data[i] = "-";
                        }
                    }

                    returned_learnings.Add(data);
                }
                #endregion

                List<string> csv_lines = new List<string>();
                csv_lines.Add(header);

                foreach (var returned_learning in returned_learnings)
                {
                    // Joined with ", ", so cells after the first start with a space, as in file 8.
                    string data = string.Join(", ", returned_learning);
                    csv_lines.Add(data);
                }

                File.WriteAllLines((dir + "/9_train_all_information.csv"), csv_lines);

            }
            catch (Exception e)
            {
                Console.WriteLine();
            }
            finally
            {
                // Clearing in finally means each call reports only learns added since the previous
                // call or create_log_dir, whether the write worked or failed.
                all_learns.Clear();
            }
        }
        /// <summary>
        /// 予測結果と予測値の作る
        /// </summary>
        /// <param name="apps"></param>
        /// <param name="results"></param>
        public static void predict_data_and_predict_value(
            List<AllApp> apps,
            List<PredictResult> results)
        {
            // Builds a table with one column per prediction factor and one labeled row per
            // measure, written into predict_dir.
            if (PowerPredictConfig.Instance.dev_mode != 1) { return; }

            try
            {
                // Negative remaining times are clamped to 0 so extend_time is never negative.
                double restTime = PowerModeHelper.Instance.GetLongBatteryAfterTime();
                if (restTime <= 0)
                {
                    restTime = 0;
                }

                List<string> csv_lines = new List<string>();
                string apps_str = string.Empty;
                string cpu_usage_of_diff_str = string.Empty;
                string coeffcient_str = string.Empty;
                string cpu_usage_of_diff_after_coeffcient_str = string.Empty;

                string weights_str = string.Empty;
                string predict_energy_rates_str = string.Empty;
                string energy_percents_str = string.Empty;
                string extend_times_str = string.Empty;

                foreach (PredictResult result in results)
                {
                    // Matches each result's factor to the first app with that name; results that
                    // match no app and none of the three named factors below are left out of every
                    // row.
                    AllApp app = apps.Where(v => v.app_name == result.factor).FirstOrDefault();
                    if (app != null)
                    {
                        apps_str = apps_str + app.app_name + ",";
                        cpu_usage_of_diff_str += string.Format("{0},", app.cpu_usage_of_diff);
                        coeffcient_str += string.Format("{0},", app.coeffcient);
                        cpu_usage_of_diff_after_coeffcient_str += string.Format("{0},", app.cpu_usage_of_diff_after_coeffcient);
                        weights_str += string.Format("{0},", app.weight);

                        predict_energy_rates_str += string.Format("{0},", result.predict_energy_rate);
                        energy_percents_str += string.Format("{0},", result.energy_percent);
                        // extend_time is the share times the remaining time, e.g. 0.25 * 120 gives
                        // 30, in whatever unit GetLongBatteryAfterTime returns.
                        extend_times_str += string.Format("{0},", result.energy_percent * restTime);
                    }
                    else if (result.factor == Constant.caltetix_display_name ||
                        result.factor == Constant.caltetix_usb_name ||
                        result.factor == Constant.caltetix_teams_name
                        )
                    {
                        apps_str = apps_str + result.factor + ",";
                        weights_str += ",";
                        predict_energy_rates_str += string.Format("{0},", result.predict_energy_rate);
                        energy_percents_str += string.Format("{0},", result.energy_percent);
                        extend_times_str += string.Format("{0},", result.energy_percent * restTime);
                    }
                }


                // Each row starts with its label, so the first column names the measure and the
                // factors run across.
                csv_lines.Add("app," + apps_str);
                csv_lines.Add("weights," + weights_str);
                csv_lines.Add("percent," + energy_percents_str);
                csv_lines.Add("predict_energy_rate," + predict_energy_rates_str);
                csv_lines.Add("extend_time," + extend_times_str);

                // Goes to predict_dir, not dir, so it needs one of the predict create methods to
                // have run.
                File.WriteAllLines((predict_dir + "/10_predict_data_and_predict_value.csv"), csv_lines);
            }
            catch (Exception e) { }
        }


        /// <summary>
        /// Turns dictionaries into CSV lines: the header is the union of keys in first-seen order,
        /// and each row has one cell per header, empty where a record lacks that key.
        /// </summary>
        private static List<string> datas_for_csv_str(List<Dictionary<string, double>> datas)
        {
            try
            {
                List<string> headers = new List<string>();
                List<Dictionary<string, string>> data_dicts = new List<Dictionary<string, string>>();

                #region headersの抽出
                //先にヘッダーを取得
                foreach (var data in datas)
                {
                    foreach (string key in data.Keys)
                    {
                        // The two JSON key names are left out of the header in case they appear in
                        // the dictionaries.
                        if (key != Constant.first_key && key != Constant.second_key &&
                            !headers.Contains(key))
                        {
                            headers.Add(key);
                        }
                    }
                }
                foreach (var data in datas)
                {
                    Dictionary<string, string> splitted_data = new Dictionary<string, string>();

                    foreach (var header_name in headers)
                    {
                        // Pre-filling with empty strings makes later lookups by header never miss.
                        splitted_data.Add(header_name, string.Empty);
                    }
                    //格納される
                    foreach (string key in data.Keys)
                    {
                        // double.ToString uses the current culture, so the decimal separator
                        // follows the machine's settings.
                        splitted_data[key] = data[key].ToString();
                    }

                    data_dicts.Add(splitted_data);
                }

                #endregion

                string header = string.Empty;
                List<string> csv_lines = new List<string>();

                foreach (var head in headers)
                {
                    header = header + head + ",";
                }
                // With no headers the header string is empty and Substring(0, -1) throws; the
                // catch then falls through to the empty list.
                header = header.Substring(0, header.Length - 1);
                csv_lines.Add(header);

                foreach (var data_dict in data_dicts)
                {
                    string data = string.Empty;
                    foreach (var head in headers)
                    {
                        // A key missing from a record yields an empty cell between commas.
                        data = data + data_dict[head].ToString() + ",";
                    }
                    data = data.Substring(0, data.Length - 1);
                    csv_lines.Add(data);
                }

                return csv_lines;
            }
            catch (Exception e) { }
            // Callers get an empty list on any failure, so all_data_for_train and
            // train_validation_datas still write files, just empty ones.
            return new List<string>();
        }
    }
}
