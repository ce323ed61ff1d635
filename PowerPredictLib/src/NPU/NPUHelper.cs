/*
 * Decides whether NPU-based prediction can be used. It needs both a model file on disk and a
 * registry flag under HKLM set to 1. The second method only reports whether that flag value exists
 * at all. Both methods are static and return false when an exception is thrown, so callers cannot
 * tell an error from a negative answer.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace PowerPredictLib.NPU
{
    public class NPUHelper
    {
        public static NPUHelper Instance { get; private set; }

        private NPUHelper()
        {

        }

        public static bool IsNpuAvailable()
        {
            bool isAvailable = false;
            try
            {
                bool cmplFileExist = false;
                bool isEnhanceMode = false;
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{nameof(IsNpuAvailable)} begin");
                if (File.Exists(Constant.PYTHON_POWERPREDICTION_MODEL_PATH))
                {
                    cmplFileExist = true;
                }

                // CreateSubKey opens the key, or creates it if it is absent. This needs write
                // access to HKLM; without it the call throws and the result stays false.
                using var rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\DataCollection");

                if (rk != null)
                {
                    // A missing value counts as 0. A value that is not an integer makes int.Parse
                    // throw; that is caught and the result stays false.
                    var isNPUAvailable = int.Parse(rk.GetValue("npu_available", 0).ToString());
                    if (isNPUAvailable == 1)
                    {
                        isEnhanceMode = true;
                    }
                }

                // Both conditions are required: if the model file exists but the flag is 0, the
                // result is false.
                isAvailable = cmplFileExist && isEnhanceMode;

            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"{nameof(IsNpuAvailable)} has an exception :{ex.Message}");
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, string.Format("{0} end. isAvailable:{1}", nameof(IsNpuAvailable), isAvailable));

            return isAvailable;
        }
        public static bool IsNpuAvailableExist()
        {
            bool exist = false;
            try
            {

                using var rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\DataCollection");

                if (rk != null)
                {
                    var obj = rk.GetValue("npu_available");
                    // Any stored value counts here, including 0; only a missing value, or a
                    // failure to open the key, gives false.
                    exist = obj != null;
                }
            }
            catch (Exception)
            {
                exist = false;
            }
            return exist;
        }
    }
}
