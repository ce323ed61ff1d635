using Logging;
using PowerPredictLib.Processes;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PowerPredictLib.Helper
{
    // 定义回调
    public delegate void PredictNpuCallback(List<PredictResult> results);
}
