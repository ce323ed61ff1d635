/*
 * Holds the tuning values for data gathering, training and power suggestions in one shared
 * instance. Defaults come from the field initializers, and Init then overwrites most of them from
 * string values under a local-machine registry key, parsing each into the field's type.
 * ReloadConfig refreshes only l_start_training and cycle, and SetValue writes one value and then
 * calls ReloadConfig. As a result, the cycle counter that AddCycle advances lives in the registry,
 * unless use_tool is set, in which case it is kept only in memory.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Logging;
using System;
using static Logging.Logger;

namespace PowerPredictLib
{
    public class PowerPredictConfig
    {
        /// <summary>
        /// The setter is public, so the shared instance can be swapped; a new instance starts from
        /// the initializers until its Init runs.
        /// </summary>
        public static PowerPredictConfig Instance { get; set; } = new PowerPredictConfig();

        // Top App Process Duration Time
        public int l_polling_duration_time = 300;

        // Top App Process Duration Time w
        public int l_top_ap_duration = 10;

        // Top App Process Duration Area size
        public int l_top_ap_candidate = 30;

        //上限制値
        public double l_upper_limit = 3.0;

        //上限制値2
        public double l_upper_limit2 = 5.0;

        //std制値
        public double l_scale_limit = 1.5;

        //λ
        public double l_lambda = 1.0;

        //γ
        public double l_gamma1 = 0.3;

        //γ
        public double l_gamma2 = 0.1;

        //ε
        public double l_greedy = 0.7;

        //収集データの上限。
        public int l_max_gathering_data = 1500;

        //1次学習開始データ数
        public int l_Initial1_data = 300;
        //一旦保存＋2次学習開始データ数
        public int l_Initial2_data = 600;

        //学習開始データ数
        public int l_start_training;

        //学習間隔データ数 5
        public int l_learning_step = 5;

        //電力提案限界値
        public int l_energy_scale_limit = 30;

        //学習アルゴリズム候補数
        public int l_candidate_para = 75;

        //有効桁数
        public int digits = 6;

        //パワーモードデータ　予測データ数
        public int predict_data_length = 3;

        //小数点数
        public double l_percent_limit = 0.03;

        //学習係数
        public double l_coeffcient_scale = 0.8;

        //学習アプリケーション時間制限
        public double l_process_time_limit = 24.0d;

        //電力提案アルゴリズムの選択(1:標準、2:自力学習値)
        public int option = 1;

        //電力提案ﾃﾞｰﾀの集団重み上限値
        public int l_wnum_upper = 75;

        //電力提案ﾃﾞｰﾀの集団重み下限値
        public int l_wnum_under = 10;

        /// <summary>
        /// Like digits, Init does not read this value, so it keeps its initializer value unless
        /// assigned directly.
        /// </summary>
        public int datas_limit = 5;

        //集団生成数
        public int l_learning_group = 10;

        // 放電タイマー起動間隔(min)
        public int l_learning_dc_interval = 1440;

        // S0判断間隔(分単位)
        public int s0_check_time = 10;

        /// <summary>
        /// Json.NET skips this field and use_tool when serializing or populating, so they come from
        /// the initializer, SetDbPath or direct assignment, never from JSON.
        /// </summary>
        [JsonIgnore]
        //データベースパス
        public string db_path = Constant.GA_DB_FILEPATH;

        [JsonIgnore]
        public bool use_tool = false;

        //最下限制値
        public double l_under_limit = 0.02;

        //サーバ受信サイクル時間
        public int l_cycle_time = 5;

        /// <summary>
        /// Treated as on only when exactly 1 (see IsDevMode); 0, 2 or any other value means off.
        /// miss_condition follows the same rule.
        /// </summary>
        public int dev_mode = 0;

        public int miss_condition = 0;

        /// <summary>
        /// It has no initializer, so it is 0 until a stored value is read. The first AddCycle makes
        /// it 1, which IsFirstTrain reports as the first training.
        /// </summary>
        public int cycle;

        public void Init()
        {
            // CreateSubKey opens the key for writing and creates it if it is absent. It sits
            // outside the try, so a failure to open the key reaches the caller instead of being
            // logged.
            using (var key = Registry.LocalMachine.CreateSubKey(Constant.POWERPREDICT_REG_PATH))
            {
                if (key != null)
                {
                    try
                    {
                        // GetValue falls back to the field's current value when the name is
                        // missing, and ToString plus Parse turn the stored string back into the
                        // field type using the current culture. One try covers every line, so the
                        // first bad value stops the rest: if l_lambda held "abc", the fields read
                        // before it take their stored values and l_lambda onward keep their
                        // defaults.
                        l_polling_duration_time = int.Parse(key.GetValue("l_polling_duration_time", l_polling_duration_time).ToString());
                        l_top_ap_duration = int.Parse(key.GetValue("l_top_ap_duration", l_top_ap_duration).ToString());
                        l_top_ap_candidate = int.Parse(key.GetValue("l_top_ap_candidate", l_top_ap_candidate).ToString());
                        l_upper_limit = double.Parse(key.GetValue("l_upper_limit", l_upper_limit).ToString());
                        l_upper_limit2 = double.Parse(key.GetValue("l_upper_limit2", l_upper_limit2).ToString());
                        l_under_limit = double.Parse(key.GetValue("l_under_limit", l_under_limit).ToString());
                        l_scale_limit = double.Parse(key.GetValue("l_scale_limit", l_scale_limit).ToString());
                        l_lambda = double.Parse(key.GetValue("l_lambda", l_lambda).ToString());
                        l_gamma1 = double.Parse(key.GetValue("l_gamma1", l_gamma1).ToString());
                        l_gamma2 = double.Parse(key.GetValue("l_gamma2", l_gamma2).ToString());
                        l_greedy = double.Parse(key.GetValue("l_greedy", l_greedy).ToString());
                        l_cycle_time = int.Parse(key.GetValue("l_cycle_time", l_cycle_time).ToString());
                        l_max_gathering_data = int.Parse(key.GetValue("l_max_gathering_data", l_max_gathering_data).ToString());
                        l_Initial1_data = int.Parse(key.GetValue("l_Initial1_data", l_Initial1_data).ToString());
                        l_Initial2_data = int.Parse(key.GetValue("l_Initial2_data", l_Initial2_data).ToString());
                        l_start_training = int.Parse(key.GetValue("l_start_training", l_start_training).ToString());
                        l_learning_step = int.Parse(key.GetValue("l_learning_step", l_learning_step).ToString());
                        l_energy_scale_limit = int.Parse(key.GetValue("l_energy_scale_limit", l_energy_scale_limit).ToString());
                        l_candidate_para = int.Parse(key.GetValue("l_candidate_para", l_candidate_para).ToString());
                        l_percent_limit = double.Parse(key.GetValue("l_percent_limit", l_percent_limit).ToString());
                        l_coeffcient_scale = double.Parse(key.GetValue("l_coeffcient_scale", l_coeffcient_scale).ToString());
                        l_process_time_limit = double.Parse(key.GetValue("l_process_time_limit", l_process_time_limit).ToString());
                        predict_data_length = int.Parse(key.GetValue("predict_data_length", predict_data_length).ToString());
                        dev_mode = int.Parse(key.GetValue("dev_mode", dev_mode).ToString());
                        miss_condition = int.Parse(key.GetValue("miss_condition", miss_condition).ToString());
                        cycle = int.Parse(key.GetValue("cycle", cycle).ToString());
                        option = int.Parse(key.GetValue("option", option).ToString());
                        l_wnum_upper = int.Parse(key.GetValue("l_wnum_upper", l_wnum_upper).ToString());
                        l_wnum_under = int.Parse(key.GetValue("l_wnum_under", l_wnum_under).ToString());
                        l_learning_group = int.Parse(key.GetValue("l_learning_group", l_learning_group).ToString());
                        l_learning_dc_interval = int.Parse(key.GetValue("l_learning_dc_interval", l_learning_dc_interval).ToString());
                        s0_check_time = int.Parse(key.GetValue("s0_check_time", s0_check_time).ToString());
                    }
                    catch (System.Exception ex)
                    {
                        Log(LogSeverity.Error, "PowerPredictConfig Init has an exception :" + ex.Message);
                    }
                }
            }
        }

        public void ReloadConfig()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Constant.POWERPREDICT_REG_PATH))
            {
                if (key != null)
                {
                    try
                    {
                        // Only these two are refreshed; any other value written with SetValue
                        // reaches its field only when Init runs again.
                        l_start_training = int.Parse(key.GetValue("l_start_training", l_start_training).ToString());
                        cycle = int.Parse(key.GetValue("cycle", cycle).ToString());
                    }
                    catch (System.Exception ex)
                    {
                        Log(LogSeverity.Error, "ReloadConfig Init has an exception :" + ex.Message);
                    }
                }
            }
        }

        public void SetValue(string key, object value)
        {
            using (var keyRe = Registry.LocalMachine.CreateSubKey(Constant.POWERPREDICT_REG_PATH))
            {
                if (keyRe != null)
                {
                    try
                    {
                        // Values are always stored as strings, the form that Init and ReloadConfig
                        // parse back. A null value throws here and is only logged.
                        keyRe.SetValue(key, value.ToString());
                    }
                    catch (System.Exception ex)
                    {
                        Log(LogSeverity.Error, "PowerPredictConfig SetValue has an exception :" + ex.Message);
                    }
                }
            }
            // Runs even when the write failed, in which case it just reads back the old values.
            ReloadConfig();
        }

        public void AddCycle()
        { 
            // With use_tool set, the counter changes only in memory and the registry is left
            // alone.
            if (use_tool)
            {
                cycle++;
            }
            else
            {
                // The field is not changed directly: the new count is written, then SetValue's
                // reload reads it back. So cycle 0 becomes 1 only if the write succeeded.
                SetValue("cycle", cycle + 1);
            }
        }

        public bool IsMissCondition()
        {
            return miss_condition == 1;
        }

        public bool IsFirstTrain()
        {
            return cycle == 1;
        }

        public bool IsDevMode()
        {
            return dev_mode == 1;
        }

        public void SetDbPath(string path)
        {
            db_path = path;
        }
    }
}
