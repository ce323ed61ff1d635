/*
 * Keeps one shared instance where callers register a log sink and two callbacks for prediction
 * results. It then forwards log lines and result lists to whichever callbacks are set. Callbacks
 * that were never registered are skipped by the null-conditional calls, so calling in too early
 * only writes to the logger.
 */
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace PowerPredictLib.Helper
{
    public class BatteyAIToolHelper
    {
        public static BatteyAIToolHelper Instance { get; } = new BatteyAIToolHelper();

        private Action<string> _batteryTool;

        private PredictCallback _predictCallback;

        private PredictNpuCallback _predictByNpuCallback;

        /// <summary>
        /// 注册函数指针 用于外层调用
        /// </summary>
        public void RegistBatteryTool(Action<string> func)
        {
            // Registering again replaces the earlier delegate instead of adding to it; the same
            // holds for both prediction callbacks.
            _batteryTool = func;
        }
        /// <summary>
        /// 注册函数指针 用于外层调用
        /// </summary>
        public void RegistPredictCallBack(PredictCallback func)
        {
            _predictCallback = func;
        }

        public void RegistPredictByNpuCallBack(PredictNpuCallback func)
        {
            _predictByNpuCallback = func;
        }
        /// <summary>
        /// 写log
        /// </summary>
        /// <param name="item"></param>
        public void AddItem(string item)
        {
            // The sink gets the item unchanged, even when it is null; only the logger receives an
            // empty string in its place.
            _batteryTool?.Invoke(item);
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, item ?? "");
        }

        public void PredictInvoke(List<PredictResult> final_results)
        {
            _predictCallback?.Invoke(final_results);
        }

        public void PredictByNpuInvoke(List<PredictResult> final_results)
        {
            _predictByNpuCallback?.Invoke(final_results);
        }
    }
}
