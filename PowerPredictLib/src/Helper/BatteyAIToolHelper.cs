using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;

namespace PowerPredictLib.Helper
{
    /// <summary>
    /// Holds callbacks registered by the host; each registration replaces the previous one, and
    /// calls with none registered do nothing.
    /// </summary>
    public class BatteyAIToolHelper
    {
        public static BatteyAIToolHelper Instance { get; } = new BatteyAIToolHelper();

        private Action<string> _func;

        private PredictCallback _func1;

        private PredictNpuCallback _func2;

        /// <summary>
        /// 注册函数指针 用于外层调用
        /// </summary>
        public void RegistBatteryTool(Action<string> func)
        {
            _func = func;
        }
        /// <summary>
        /// 注册函数指针 用于外层调用
        /// </summary>
        public void RegistPredictCallBack(PredictCallback func)
        {
            _func1 = func;
        }

        public void RegistPredictByNpuCallBack(PredictNpuCallback func)
        {
            _func2 = func;
        }
        /// <summary>
        /// 写log
        /// </summary>
        /// <param name="item"></param>
        public void AddItem(string item)
        {
            // The callback runs before logging, so an exception in it prevents the log entry.
            _func?.Invoke(item);
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, item ?? "");
        }

        public void PredictInvoke(List<PredictResult> final_results)
        {
            _func1?.Invoke(final_results);
        }

        public void PredictByNpuInvoke(List<PredictResult> final_results)
        {
            _func2?.Invoke(final_results);
        }
    }
}
