/*
 * Static data access layer that sends SQL in SQLite syntax through DbHelper.Instance to the
 * database at PowerPredictConfig.Instance.db_path. The static constructor builds the column
 * fragments of the sample table once from Constant.colums. CreateTable sets up five tables:
 * samples, best weight, all weights, coefficients and train progress. The other methods insert
 * into these tables or read rows back as dictionaries keyed by column name. Most read methods
 * catch exceptions, log them and return an empty list.
 */
using DataCollection.Helper;
using Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class DataBaseHelper
    {
        /// <summary>
        /// These column fragments are built once and reused by CreateTable and
        /// InsertDataToPredictDb, so both always agree on the column order.
        /// </summary>
        private static string createStr;
        private static string insertStr;
        private static string valueStr;
        static DataBaseHelper()
        {
            createStr = string.Empty;
            insertStr = string.Empty;
            valueStr = String.Empty;
            // Example: columns A and B give createStr "A Text,B Text,", insertStr "A,B" and
            // valueStr "@A,@B". createStr keeps its trailing comma because CreateTable appends
            // more columns after it. An empty column list leaves all three strings empty.
            for (int i=0; i <Constant.colums.Count; i++)
            {
                createStr += Constant.colums[i] + " Text,";
                insertStr += (i == Constant.colums.Count - 1) ? Constant.colums[i] : Constant.colums[i] + ",";
                valueStr += (i == Constant.colums.Count - 1) ? "@" + Constant.colums[i] : "@" + Constant.colums[i] + ",";
            }
        }

        /// <summary>
        /// Each table is created by its own InitializeDbFile call. IF NOT EXISTS means repeated
        /// calls keep existing tables and their rows. The sample table has ID, one Text column per
        /// Constant.colums entry, the two estimated-runtime columns, and Created, which defaults to
        /// local time.
        /// </summary>
        public static void CreateTable()
        {
            string sql = "CREATE TABLE IF NOT EXISTS " + Constant.power_predict_db_name +
                "(ID INTEGER PRIMARY KEY AUTOINCREMENT," + createStr + " " + Constant.win_estimated_runtime_end_key + " Text," + Constant.ap_estimated_runtime_end_key + " Text, Created DATETIME DEFAULT (datetime(CURRENT_TIMESTAMP, 'localtime')));";
            DbHelper.Instance.InitializeDbFile(PowerPredictConfig.Instance.db_path, sql);

            // The best-weight and all-weights tables have the same columns, so one parameter
            // dictionary fits the insert statement of either table.
            sql = "CREATE TABLE IF NOT EXISTS " + Constant.best_weight_db_name + "(ID INTEGER PRIMARY KEY AUTOINCREMENT,Hash Text, R2 Text, ExpectQ Text, Q Text, V text, MSE Text,TotalLearing Text, Cycle Text, Weight Text, WeightNum Text, Created DATETIME DEFAULT (datetime(CURRENT_TIMESTAMP, 'localtime')));";
            DbHelper.Instance.InitializeDbFile(PowerPredictConfig.Instance.db_path, sql);

            sql = "CREATE TABLE IF NOT EXISTS " + Constant.all_weights_db_name + "(ID INTEGER PRIMARY KEY AUTOINCREMENT,Hash Text, R2 Text, ExpectQ Text, Q Text, V text,  MSE Text,TotalLearing Text, Cycle Text, Weight Text, WeightNum Text, Created DATETIME DEFAULT (datetime(CURRENT_TIMESTAMP, 'localtime')));";
            DbHelper.Instance.InitializeDbFile(PowerPredictConfig.Instance.db_path, sql);

            sql = "CREATE TABLE IF NOT EXISTS " + Constant.coeffcient_db_name + "(ID INTEGER PRIMARY KEY AUTOINCREMENT,Coeffcient Text, LastDataCount Text, Created DATETIME DEFAULT (datetime(CURRENT_TIMESTAMP, 'localtime')));";
            DbHelper.Instance.InitializeDbFile(PowerPredictConfig.Instance.db_path, sql);

            sql = "CREATE TABLE IF NOT EXISTS " + Constant.train_process_db_name + "(ID INTEGER PRIMARY KEY AUTOINCREMENT,ActualDataCount Text, UpdatedAt DATETIME DEFAULT (datetime(CURRENT_TIMESTAMP, 'localtime')));";
            DbHelper.Instance.InitializeDbFile(PowerPredictConfig.Instance.db_path, sql);
        }

        public static int GetDataCount()
        {
            string main_query = string.Format("SELECT COUNT(*) FROM {0};", Constant.power_predict_db_name);
            return DbHelper.Instance.QueryDataCount(PowerPredictConfig.Instance.db_path, main_query);
        }

        /// <summary>
        /// Returns the highest ID in the sample table, or 0 when the table is empty. Because the ID
        /// is AUTOINCREMENT, the value keeps growing even after trimming deletes old rows.
        /// </summary>
        public static int GetLastDataId()
        {
            int last_seq = 0;

            string query = string.Format("SELECT * FROM {0} ORDER BY id DESC LIMIT 1;", Constant.power_predict_db_name);
            List<Dictionary<string, object>> ans = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query, keepOpen: false);
            if (ans.Count > 0)
            {
                last_seq = int.Parse(ans[0]["ID"].ToString());
            }

            return last_seq;
        }

        /// <summary>
        /// The insert uses @ parameters named after each column and the two runtime keys, so
        /// paramsDict supplies the values under those names.
        /// </summary>
        public static void InsertDataToPredictDb(Dictionary<string, object> paramsDict)
        {
            string sql = "insert into " + Constant.power_predict_db_name + "(" + insertStr + ", " + Constant.win_estimated_runtime_end_key + ", " + Constant.ap_estimated_runtime_end_key + @")
                Values(" + valueStr + ", @" + Constant.win_estimated_runtime_end_key + ", @" + Constant.ap_estimated_runtime_end_key + ")";
            DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql, paramsDict);

            // Trims the table to the newest l_max_gathering_data rows by Created. For example,
            // with a limit of 1000, the 1001st insert deletes the oldest row.
            sql = string.Format("DELETE FROM {0} WHERE ROWID NOT IN (SELECT ROWID FROM {1} ORDER BY Created DESC LIMIT {2});",
                Constant.power_predict_db_name, Constant.power_predict_db_name, PowerPredictConfig.Instance.l_max_gathering_data);

            DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql);
        }

        /// <summary>
        /// Emptying the table before the insert keeps at most one row in it, which
        /// GetBestLearningInformation then reads.
        /// </summary>
        public static void InsertDataToBestWeightDb(Dictionary<string, object> paramsDict)
        {
            string sql = "DELETE FROM " + Constant.best_weight_db_name + ";";
            DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql);

            sql = $@"INSERT INTO " + Constant.best_weight_db_name + @"
                            (Hash,R2,ExpectQ,Q,V,MSE,TotalLearing,Cycle,Weight,WeightNum) 
                            VALUES (@Hash,@R2,@ExpectQ,@Q,@V,@MSE,@TotalLearing,@Cycle,@Weight,@WeightNum)";
            DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql, paramsDict);
        }

        /// <summary>
        /// Runs the same statement once per dictionary, so an empty list inserts nothing. Rows in
        /// this table build up, because nothing in this class deletes them except ClearDataBase.
        /// </summary>
        public static void InsertDataToAllWeightsDb(List<Dictionary<string, object>> paramsDicts)
        {
            string sql = $@"INSERT INTO " + Constant.all_weights_db_name + @"
                                    (Hash,R2,ExpectQ,Q,V,MSE,TotalLearing,Cycle,Weight,WeightNum) 
                                    VALUES (@Hash,@R2,@ExpectQ,@Q,@V,@MSE,@TotalLearing,@Cycle,@Weight,@WeightNum)";
            foreach (Dictionary<string, object> paramsDict in paramsDicts)
            {
                DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql, paramsDict);
            }
        }

        /// <summary>
        /// One coefficient row is inserted per dictionary; GetLastCoeffcientData reads back only
        /// the newest one.
        /// </summary>
        public static void InsertDataToCoeffcientDb(List<Dictionary<string, object>> paramsDicts)
        {
            string sql = $@"INSERT INTO " + Constant.coeffcient_db_name + @"
                                    (Coeffcient, LastDataCount) 
                                    VALUES (@Coeffcient,@LastDataCount)";
            foreach (Dictionary<string, object> paramsDict in paramsDicts)
            {
                DbHelper.Instance.ExecuteSqlNonQuery(PowerPredictConfig.Instance.db_path, sql, paramsDict);
            }
        }

        /// <summary>
        /// dbName is joined into the SQL as a table name, so callers pass one of the Constant table
        /// names. A failed query is logged and an empty list is returned.
        /// </summary>
        public static List<Dictionary<string, object>> GetAllDatas(string dbName)
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = "SELECT * FROM " + dbName;
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "QueryDatas has exception: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Keeps rows whose energy consumption rate is greater than 0 and at most
        /// l_energy_scale_limit. For example, with a limit of 100, rates 0 and 150 are dropped and
        /// 50 and 100 are kept. A parse failure here is not caught, because GetAllDatas catches
        /// only its own query.
        /// </summary>
        public static List<Dictionary<string, object>> GetPowerPredictDatas()
        {
            return GetAllDatas(Constant.power_predict_db_name).Where(v =>
                            double.Parse(v[Constant.energy_consumption_rate_key].ToString()) > 0 &&
                            double.Parse(v[Constant.energy_consumption_rate_key].ToString()) <= PowerPredictConfig.Instance.l_energy_scale_limit
                        ).ToList();
        }

        /// <summary>
        /// The SQL LIMIT is applied before the rate filter, so fewer than limit rows can come back.
        /// With no ORDER BY, rows come in the order the database returns them.
        /// </summary>
        public static List<Dictionary<string, object>> GetLimitPowerPredictDatas(int limit)
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = string.Format("SELECT * FROM {0} Limit {1};", Constant.power_predict_db_name, limit);
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
                result = result.Where(v =>
                            double.Parse(v[Constant.energy_consumption_rate_key].ToString()) > 0 &&
                            double.Parse(v[Constant.energy_consumption_rate_key].ToString()) <= PowerPredictConfig.Instance.l_energy_scale_limit
                        ).ToList();
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "GetLimitPowerPredictDatas has exception: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns up to predict_data_length of the newest sample rows, newest first, with no rate
        /// filter.
        /// </summary>
        public static List<Dictionary<string, object>> GetLastFewPredictDatas()
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = string.Format("SELECT * FROM {0} ORDER BY id DESC Limit {1};", Constant.power_predict_db_name, PowerPredictConfig.Instance.predict_data_length);
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "QueryDatas has exception: " + ex.Message);
            }

            return result;
        }

        public static List<Dictionary<string, object>> GetPastLearningInformation()
        {
            return GetAllDatas(Constant.all_weights_db_name);
        }

        /// <summary>
        /// Returns the single stored best-weight row, or null when the table is empty, so callers
        /// must check for null.
        /// </summary>
        public static Dictionary<string, object> GetBestLearningInformation()
        {
            var results = GetAllDatas(Constant.best_weight_db_name);
            if (results.Count > 0)
            {
                return results.First();
            }

            return null;
        }

        /// <summary>
        /// Deletes all rows but keeps the table. The table name is joined into the SQL as it is
        /// given.
        /// </summary>
        public static void ClearDataBase(string database_name)
        {
            string sql = "Delete FROM " + database_name + ";";

            DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, sql);
        }

        public static List<Dictionary<string, object>> GetLastCoeffcientData()
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = "SELECT * FROM " + Constant.coeffcient_db_name + " ORDER BY id DESC Limit 1;";
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "QueryDatas has exception: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The count is formatted into the SQL as an integer literal rather than passed as a
        /// parameter.
        /// </summary>
        public static void InsertDataToTrainProcessDb(int actual_count)
        {
            string sql = string.Format(@"INSERT INTO {0}
                                    (ActualDataCount) 
                                    VALUES ({1})", Constant.train_process_db_name, actual_count);
            DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, sql);
        }

        /// <summary>
        /// Returns ActualDataCount from the newest train-progress row, or 0 when there is no row or
        /// the read fails.
        /// </summary>
        public static int GetActualDataCount()
        {
            int cnt = 0;

            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = "SELECT * FROM " + Constant.train_process_db_name + " ORDER BY id DESC Limit 1;";
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
                cnt = result.Count() > 0 ? int.Parse(result[0]["ActualDataCount"].ToString()) : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "GetActualDataCount has exception: " + ex.Message);
            }

            return cnt;
        }

        /// <summary>
        /// A count of 0 is treated the same as no row, so if the stored count is 0, a new row is
        /// inserted instead of updated. Reads always take the newest row, so the new value still
        /// wins.
        /// </summary>
        public static void UpdateActualDataCount(int actual_count)
        {
            try
            {
                if (GetActualDataCount() == 0)
                {
                    InsertDataToTrainProcessDb(actual_count);
                }
                else
                {
                    // Only the row with the highest ID is updated, and its UpdatedAt is refreshed
                    // to local time.
                    string sql = $@"UPDATE {Constant.train_process_db_name} SET ActualDataCount={actual_count}, UpdatedAt=datetime(CURRENT_TIMESTAMP, 'localtime') WHERE ID=(SELECT MAX(ID) FROM {Constant.train_process_db_name})";
                    DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, sql);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "UpdateActualDataCount has exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the newest train-progress row as a list with at most one element.
        /// </summary>
        public static List<Dictionary<string,object>> GetLastTrainProcessData()
        {
            var result = new List<Dictionary<string, object>>();
            try
            {
                string query = "SELECT * FROM " + Constant.train_process_db_name + " ORDER BY id DESC Limit 1;";
                result = DbHelper.Instance.ExecuteSqlWithQuery2(PowerPredictConfig.Instance.db_path, query);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "QueryDatas has exception: " + ex.Message);
            }

            return result;
        }
    }
}
