/*
 * Exposes four read-only values about a stored best learning result, each as a shared data item.
 * Three of them (total learning count, MSE and R2) call DataBaseHelper.GetBestLearningInformation
 * on every read and parse one entry of the returned dictionary. They fall back to 0 when the
 * dictionary is null, the key is missing or the text does not parse. The fourth reads
 * npu_available under an HKLM subkey and maps it to on, off or unsupported. No class keeps values
 * between reads, and Initialize and Finialize only wrap the base calls with logging.
 */
using Microsoft.Win32;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Utils;
using PowerPredictLib.Helper;
using System;
using System.Collections.Generic;


namespace DataCollection.DataItems.State_battery_app
{
    /// <summary>
    /// 状態項：電力予測モデル（良学習情報）の総学習回数
    /// </summary>
    public class AdviceLearningData : DataBase
    {
        /// <summary>
        /// Shared instance used by callers. The class has no fields, so every read goes back to the
        /// data source.
        /// </summary>
        public static AdviceLearningData Instance { get; } = new AdviceLearningData();

        public AdviceLearningData() { }

        public override void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize end");
        }

        /// <summary>
        /// Total learning count from the best-learning record, or 0 when it cannot be obtained.
        /// </summary>
        public int AdviceLearning
        {
            get
            {
                var adviceLearning = 0;

                try
                {
                    // Queried again on each read; nothing is cached between calls.
                    Dictionary<string, object> bestLearningInf = DataBaseHelper.GetBestLearningInformation();
                    if (bestLearningInf == null)
                    {
                        // A null result returns 0 before the info log below, so only parsed or
                        // failed reads get logged.
                        return 0;
                    }

                    // A missing TotalLearing key, a null entry or non-integer text throws. The
                    // exception is logged and the result stays 0. Example: an entry of 12 returns
                    // 12, while 12.5 fails to parse and returns 0.
                    adviceLearning = Int32.Parse(bestLearningInf["TotalLearing"].ToString());
                }
                catch (Exception e)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"GetAdviceLearning Has An Excetion: {e.Message}");
                }

                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"advice_learning:{adviceLearning}");
                return adviceLearning;
            }
        }
    }

    /// <summary>
    /// 状態項：電力予測モデル（良学習情報）のmse
    /// </summary>
    public class AdviceMseData : DataBase
    {
        public static AdviceMseData Instance { get; } = new AdviceMseData();

        public AdviceMseData() { }

        public override void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize end");
        }

        public double AdviceMse
        {
            get
            {
                var adviceMse = 0.0;

                try
                {
                    // Same lookup as AdviceLearning, except the MSE entry is parsed as a double.
                    Dictionary<string, object> bestLearningInf = DataBaseHelper.GetBestLearningInformation();
                    if (bestLearningInf == null)
                    {
                        return 0;
                    }

                    // Double.Parse uses the current culture's number format, so the stored text
                    // must follow it. Any failure is caught and yields 0.0.
                    adviceMse = Double.Parse(bestLearningInf["MSE"].ToString());
                }
                catch (Exception e)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"GetAdviceMse Has An Excetion: {e.Message}");
                }

                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"advice_mse:{adviceMse}");
                return adviceMse;
            }
        }
    }

    /// <summary>
    /// 状態項：電力予測モデル（良学習情報）で利用したNPU有無
    /// </summary>
    public class AdviceNpuData : DataBase
    {
        public static AdviceNpuData Instance { get; } = new AdviceNpuData();

        public AdviceNpuData() { }

        public override void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize end");
        }

        public string AdviceNpu
        {
            get
            {
                // Default result. It stays unsupported when the key cannot be opened, the value is
                // absent, or the value is anything other than the three known codes.
                string npu_value = npu_unsupport_str;

                try
                {
                    // CreateSubKey opens the key for writing, or creates it when absent, so it
                    // needs write access to HKLM. An access failure lands in the catch and keeps
                    // the default.
                    using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection"))
                    {
                        if (subKey != null)
                        {
                            // The empty-string default keeps ToString from running on null when
                            // the value is missing. An empty string matches none of the codes.
                            var value = subKey.GetValue("npu_available", string.Empty).ToString();
                            // The three checks are independent rather than else-if, but the codes
                            // are distinct, so at most one of them matches. Example: a stored 0
                            // maps to off, while a stored 2 stays unsupported.
                            if (value.Equals(npu_on))
                            {
                                npu_value = npu_on_str;
                            }
                            if (value.Equals(npu_off))
                            {
                                npu_value = npu_off_str;
                            }
                            if (value.Equals(npu_unsupport))
                            {
                                npu_value = npu_unsupport_str;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Get NPU value Has An Excetion: " + ex.Message);
                }

                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "advice_npu:" + npu_value);
                return npu_value;
            }
        }

        /// <summary>
        /// Registry codes and the strings they map to. They are compared with the value's ToString,
        /// so a DWORD 1 and a string "1" both match.
        /// </summary>
        private static string npu_unsupport = "-1";
        private static string npu_on = "1";
        private static string npu_off = "0";
        private static string npu_unsupport_str = "unsupported";
        private static string npu_on_str = "on";
        private static string npu_off_str = "off";
    }

    /// <summary>
    /// 状態項：電力予測モデル（良学習情報）のr
    /// </summary>
    public class AdviceRData : DataBase
    {
        public static AdviceRData Instance { get; } = new AdviceRData();

        public AdviceRData() { }

        public override void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "Finialize end");
        }

        public double AdviceR
        {
            get
            {
                var adviceR = 0.0;

                try
                {
                    // Same lookup as AdviceMse, for the R2 entry. It uses the same current-culture
                    // parsing and returns 0.0 on any failure.
                    Dictionary<string, object> bestLearningInf = DataBaseHelper.GetBestLearningInformation();
                    if (bestLearningInf == null)
                    {
                        return 0;
                    }

                    adviceR = Double.Parse(bestLearningInf["R2"].ToString());
                }
                catch (Exception e)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"GetAdviceR Has An Excetion: {e.Message}");
                }

                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"advice_r:{adviceR}");
                return adviceR;
            }
        }
    }
}
