/*
 * Helpers for a training process that persist and reload learning results through
 * Helper.DataBaseHelper and write failures to the log rather than throwing.
 * GetLearningInformations loads stored rows into LearningInformation objects flagged Past, and
 * SaveAllWeights skips flagged objects, so loaded records are not written again. Weight lists
 * travel as JSON lists of single-entry dictionaries, and the save paths drop zero-valued entries
 * before storing them. The class also has MD5 hashing, service-suffix name handling and a
 * time-seeded random choice.
 */
using Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PowerPredictLib.Train
{
    public static class BasicProcess
    {
        public static bool GetRandomBoolean(double probability)
        {
            // The seed changes only once a minute, so calls within the same minute get the same
            // first draw and return the same answer for the same probability. For example, hour 10
            // and minute 5 add 10*60+5 = 605 to the date part.
            var rnd = new Random((DateTime.Now.Year * 1000000 + DateTime.Now.Month * 10000 + DateTime.Now.Day * 100 + DateTime.Now.Hour * 60 + DateTime.Now.Minute));
            // NextDouble is in [0,1), so a probability of 0 or less always gives false and one
            // above 1 always gives true.
            return rnd.NextDouble() < probability;
        }

        public static List<LearningInformation> GetLearningInformations()
        {
            var informations = new List<LearningInformation>();
            // One bad row aborts the loop, and the caller then gets the rows parsed before it, not
            // an empty list and not an exception.
            try
            {
                var pastLearningInformations = Helper.DataBaseHelper.GetPastLearningInformation();
                foreach (var dict in pastLearningInformations)
                {
                    LearningInformation information = new LearningInformation();
                    information.Hash = dict["Hash"].ToString();
                    information.R2 = double.Parse(dict["R2"].ToString());
                    information.ExpectQ = double.Parse(dict["ExpectQ"].ToString());
                    information.Q = double.Parse(dict["Q"].ToString());
                    information.V = double.Parse(dict["V"].ToString());
                    information.MSE = double.Parse(dict["MSE"].ToString());
                    information.Cycle = int.Parse(dict["Cycle"].ToString());
                    information.TotalLearning = int.Parse(dict["TotalLearing"].ToString());
                    // Marks rows loaded from the database so SaveAllWeights will not insert them
                    // again.
                    information.Past = true;
                    information.CreateTime = DateTime.Parse(dict["Created"].ToString());

                    string sw = dict["Weight"].ToString();
                    // Weight is stored as a JSON list of dictionaries, the same shape the save
                    // methods serialize.
                    var headerWeightList = JsonConvert.DeserializeObject<List<Dictionary<string, double>>>(sw);
                    information.HeaderWeights = headerWeightList;
                    informations.Add(information);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetLearningInformations has an exception :{ex.Message}");
            }

            return informations;
        }

        public static string MakeHash(string str)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] fromData = Encoding.UTF8.GetBytes(str);
            // MD5 gives 16 bytes, so the result is always 32 lowercase hex characters.
            byte[] targetData = md5.ComputeHash(fromData);
            var builder = new StringBuilder();
            foreach (byte b in targetData)
            {
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// This is an extension method, and despite its name it appends Constant.service_suffix
        /// rather than splitting anything.
        /// </summary>
        public static string SplitSuffix(this string appName)
        {
            return $"{appName}{Constant.service_suffix}";

        }

        public static bool HasSuffix(string appName)
        {
            // Matches the suffix at the end of the name, where SplitSuffix puts it and RemoveSuffix
            // takes it off.
            return appName.EndsWith(Constant.service_suffix);
        }

        public static string RemoveSuffix(string appName)
        {
            if (appName.EndsWith(Constant.service_suffix))
            {
                // Because the name ends with the suffix, LastIndexOf finds that trailing copy, so
                // only the final suffix is removed.
                var index = appName.LastIndexOf(Constant.service_suffix);
                appName = appName.Substring(0, index);
            }
            return appName;
        }

        public static void SaveBestWeight(LearningInformation learningInformation)
        {
            if (learningInformation == null)
                return;

            Dictionary<string, object> dict = new Dictionary<string, object>();
            try
            {
                // Keeps only entries whose first value is non-zero, so WeightNum counts the stored
                // weights. An empty dictionary makes First throw, which the catch below logs.
                var headWeightList = learningInformation.HeaderWeights.Where(v => v.Values.First() != 0).ToList();
                dict.Add("Hash", learningInformation.Hash);
                dict.Add("R2", learningInformation.R2);
                dict.Add("ExpectQ", learningInformation.ExpectQ);
                dict.Add("Q", learningInformation.Q);
                dict.Add("V", learningInformation.V);
                dict.Add("MSE", learningInformation.MSE);
                // Unlike SaveAllWeights, Cycle comes from the current config, not from the
                // information object.
                dict.Add("Cycle", PowerPredictConfig.Instance.cycle);
                dict.Add("Weight", JsonConvert.SerializeObject(headWeightList));
                dict.Add("WeightNum", headWeightList.Count);
                dict.Add("TotalLearing", learningInformation.TotalLearning);

                Helper.DataBaseHelper.InsertDataToBestWeightDb(dict);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"SaveBestWeight has an exception :{ex.Message}");
            }
        }

        public static void SaveAllWeights(List<LearningInformation> informationList)
        {
            if (informationList == null || informationList.Count == 0)
            {
                return;
            }

            try
            {
                // Drops records loaded by GetLearningInformations, so only newly produced results
                // are saved. If nothing new is left, it returns without any database call.
                informationList = informationList.Where(v => !v.Past).ToList();
                if (informationList.Count == 0)
                {
                    return;
                }

                List<Dictionary<string, object>> listDatas = new List<Dictionary<string, object>>();
                var special_params = Helper.InitialParamHelper.Instance.GetSpecialParams();
                foreach (var information in informationList)
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    // A weight is kept if its key is in the special parameter list, even when its
                    // value is zero, or else if its value is non-zero.
                    var headWeightList = information.HeaderWeights.Where(v => special_params.Contains(v.Keys.First()) || v.Values.First() != 0).ToList();
                    dict.Add("Hash", information.Hash);
                    dict.Add("R2", information.R2);
                    dict.Add("ExpectQ", information.ExpectQ);
                    dict.Add("Q", information.Q);
                    dict.Add("V", information.V);
                    dict.Add("MSE", information.MSE);
                    dict.Add("Cycle", information.Cycle);
                    dict.Add("Weight", JsonConvert.SerializeObject(headWeightList));
                    dict.Add("WeightNum", headWeightList.Count);
                    dict.Add("TotalLearing", information.TotalLearning);
                    listDatas.Add(dict);
                    Logger.Log(Logger.LogSeverity.Debug, string.Format("SaveAllWeights Hash:{0}, V:{1}, tempInfo:{2}", information.Hash, information.V, JsonConvert.SerializeObject(information.tempInfos)));
                }
                // All rows go in one batch insert. An exception earlier in the loop means nothing
                // is inserted.
                Helper.DataBaseHelper.InsertDataToAllWeightsDb(listDatas);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"SaveAllWeights has an exception :{ex.Message}");
            }

        }

        public static void SaveCoeffcient(string coff, int last_data_count)
        {
            // The single row is wrapped in a list because the insert helper takes a list of rows.
            List<Dictionary<string, object>> listDatas = new List<Dictionary<string, object>>();
            try
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("Coeffcient", coff);
                dict.Add("LastDataCount", last_data_count);
                listDatas.Add(dict);
                Helper.DataBaseHelper.InsertDataToCoeffcientDb(listDatas);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"SaveCoeffcient has an exception :{ex.Message}");
            }
        }
    }

    /// <summary>
    /// A plain data holder with public fields and no logic of its own.
    /// </summary>
    public class CoeffcientDict
    {
        public string app_name;
        public double value_80;
        public double coeffcient;

        public CoeffcientDict()
        {
        }
    }
}
