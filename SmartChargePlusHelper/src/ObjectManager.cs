using Newtonsoft.Json;
using SmartChargePlus.NetworkAnalyze;
using System.IO;

namespace SmartChargePlus.Helper
{
    public class ObjectManager
    {
        private static SmartchargeConfig smartchargeConfig;
        private static readonly NetworkScanner networkScanner = new NetworkScanner();

        /// <summary>
        /// The settings ship as SmartchargeConfig.json next to this library.
        /// </summary>
        public static SmartchargeConfig GeSmartchargeConfigInstance()
        {
            if (smartchargeConfig == null)
            {
                var path = Path.Combine(Path.GetDirectoryName(typeof(ObjectManager).Assembly.Location), "SmartchargeConfig.json");
                smartchargeConfig = JsonConvert.DeserializeObject<SmartchargeConfig>(File.ReadAllText(path));
            }
            return smartchargeConfig;
        }

        public static NetworkScanner GetNetworkScannerInstance()
        {
            return networkScanner;
        }
    }

    public class SmartchargeConfig
    {
        /// <summary>
        /// Hour that starts a day row; records before it belong to the previous evening.
        /// </summary>
        public int day_night_divider;
        public int c_fill_free_space;
        public double c_attenuation_d;
        public double c_attenuation_a;
        public int c_expired_db_delete;
        public int c_daytable_start;
        public int c_daytable_end;
        public int c_nighttable_start;
        public int c_nighttable_end;
        public int c_id_recgnition_count;
        public double c_id_ac_threshold_rate;
        public double c_move_threshold;
        public double c_morning_activities_decision_count;
        public double c_evening_activities_decision_count;
        public double c_day_statistic_count_threshold;
        public double c_night_statistic_count_threshold;
        public double c_profile_outing_rate;
        public int c_week_profile_minimum;
        public int c_days_profile_minimum;
        public double c_appearance_filter;
        public double c_active_rate_factor;
        public double c_morining_profile_active_rate_min;
        public double c_morining_profile_modern_rate_min;
        /// <summary>
        /// The scene the last JudgeLifeScene found.
        /// </summary>
        public LifeScene lifeScene;

        /// <summary>
        /// Half-hour slots of one row: a whole day and the next morning up to the divider.
        /// </summary>
        public int GetTableLength()
        {
            return 2 * (24 + day_night_divider);
        }
    }
}
