/*
 * Gathers the fixed names and values the library shares: registry key paths and value names, file
 * locations built under the machine-wide application data folder, launch arguments, record limits,
 * database names and the feature keys for collected samples, plus one native battery-capacity
 * call. Everything is static, so no instance is needed. The const strings are copied into calling
 * code when it compiles. The static fields are read at run time, and any code can reassign those
 * not marked readonly. The two key lists at the end are built from the key fields above them.
 */
using CALTETIXDataCollectionLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PowerPredictLib
{

    public class Constant
    {
        /// <summary>
        /// Registry subkey paths are relative, so the code that opens them picks the hive;
        /// PowerPredictConfig opens this one under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string POWERPREDICT_REG_PATH = "SOFTWARE\\CALTETIX\\DataCollection\\Coefficient";

        public const string BATTERYAI_REG_PATH = "SOFTWARE\\CALTETIX\\DataCollection\\BatteryAi";

        public const string POWERMODE_REG_PATH = "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode";

        public const string DATACOLLECTION_REG_PATH = "SOFTWARE\\CALTETIX\\DataCollection";

        public const string FACTOR_RESULTS_REG_NAME = "factor_results";

        public const string OS_ENTER_TIME_REG_KEY_NAME = "os_enter_s0_time";

        public const string AI_First_TIME_REG_KEY_NAME = "ai_first_launch_time";

        public const string NPU_AVAILABLE_REG_KEY_NAME = "npu_available";

        /// <summary>
        /// Bound by file name, so the native library is found and loaded at the first call. A
        /// missing library or entry point throws at that call, not when the class loads.
        /// </summary>
        [DllImport("BatteryCapacity.dll", CharSet = CharSet.Auto)]
        public static extern int GetBatteryCapacity();

        /// <summary>
        /// Built once when the class is first used. GetFolderPath returns the folder without a
        /// trailing separator, which is why each suffix starts with a backslash.
        /// </summary>
        public static readonly string GA_DB_FILEPATH = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CALTETIX\\Power\\DataCollection\\GADataDb.db";
        public static readonly string PYTHON_POWERPREDICTION_EXE_PATH = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CALTETIX\\Power\\DataCollection\\NPU\\AIPowerPrediction.exe";
        public static readonly string PYTHON_POWERPREDICTION_MODEL_PATH = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CALTETIX\\Power\\DataCollection\\model\\ai_power_prediction_model.onnx";
        /// <summary>
        /// Unlike the file paths above, this one ends in a separator, so a file name can be
        /// appended to it directly.
        /// </summary>
        public static readonly string PYTHON_POWERPREDICTION_MODEL_WORK_PATH = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CALTETIX\\Power\\DataCollection\\model\\";
        public static readonly string SYSTEM_COM_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\cmd.exe");
        /// <summary>
        /// Only this argument carries its own flag prefix; the next two are bare words.
        /// </summary>
        public static string NPU_ARGUMENT_CREATEMODEL = "--mode createmodel";
        public static string NPU_ARGUMENT_UPDATEWEIGHT = "updateweight";
        public static string NPU_ARGUMENT_HEARTBEAT = "heartbeat";
        public static int ga_app_limit_num = 20;
        public static int ga_other_limit_num = 20;
        public static int ga_other2_limit_num = 20;
        public static int ai_limit_num = 50;

        public static string power_predict_db_name = "PowerPredictDb";
        public static string best_weight_db_name = "BestWeightDb";

        public static string all_weights_db_name = "AllWeightsDb";

        public static string coeffcient_db_name = "CoeffcientDb";

        public static string train_process_db_name = "TrainProcessDb";

        public static int data_length = 600;

        public static string movie_flag_key = "movie_flag";

        public static string usb_memory_flag_key = "usb_memory_flag";

        public static string second_diaplsy_key = "second_display";

        public static string energy_saver_key = "energy_saver";

        public static string executed_ap_num_key = "executed_ap_num";

        public static string total_memory_working_key = "total_memory_working";

        public static string ap_changed_num_key = "ap_changed_num";

        public static string top_ap_name_key = "top_ap_name";

        public static string battery_full_charged_capacity_key = "battery_full_charged_capacity";

        public static string battery_cyclecount_key = "battery_cycle_count";

        public static string lcd_end_brightness_key = "lcd_end_brightness";

        public static string wireless_received_rate_key = "wireless_received_rate";

        public static string wired_received_rate_key = "wired_received_rate";

        public static string usb_acess_rate_key = "usb_acess_rate";

        public static string ssd_hdd_acess_rate_key = "ssd_hdd_acess_rate";

        public static string max_input_delay_key = "max_input_delay";

        public static string eco_mode_key = "eco_mode";

        public static string energy_consumption_rate_key = "energy_consumption_rate";

        public static string first_key = "first_way";

        public static string second_key = "second_way";

        public static string win_estimated_runtime_end_key = "win_estimated_runtime_end";

        public static string ap_estimated_runtime_end_key = "ap_estimated_runtime_end";

        public static string constant_key = "Constant";

        public static string caltetix_usb_name = "CALTETIX_USB";

        public static string caltetix_display_name = "CALTETIX_DISPLAY";

        public static string caltetix_teams_name = "CALTETIX_TEAMS_RUNNING";

        public static string service_suffix = "$CALTETIX_SERVICE$";

        public static string total_diff = "total_diff";

        public static string coeffcient_file_name = "coeffcient.json";

        public static string predict_file_name = "predict.json";

        /// <summary>
        /// Static initializers run in text order, so these lists must stay below the key fields
        /// they read; moved above them, they would hold nulls. All three names here also appear at
        /// the end of colums.
        /// </summary>
        public static List<string> colums_not_handle = new List<string>() { top_ap_name_key, first_key, second_key };

        /// <summary>
        /// Holds twenty keys: seventeen sample features followed by the three in colums_not_handle.
        /// The two runtime-end keys above are not included.
        /// </summary>
        public static List<string> colums = new List<string>() { movie_flag_key, usb_memory_flag_key, second_diaplsy_key, energy_saver_key,
            executed_ap_num_key, total_memory_working_key, ap_changed_num_key, battery_full_charged_capacity_key, battery_cyclecount_key, lcd_end_brightness_key,
            wireless_received_rate_key, wired_received_rate_key, usb_acess_rate_key, ssd_hdd_acess_rate_key, max_input_delay_key, eco_mode_key, energy_consumption_rate_key,
            top_ap_name_key, first_key, second_key };

        public static int learningLayer = 3;
    }
}
