/*
 * Declares AppType, the set of categories an application or device can fall into; Other is the
 * first member, value 0, and so the default.
 */
using Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json;
using PowerPredictLib.Counter;
using PowerPredictLib.Helper;
using System.Timers;
using Timer = System.Windows.Forms.Timer;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace PowerPredictLib.Processes
{
    public enum AppType
    {
        Other,
        Broswer,

        // 硬件
        USB,
        Display,
        APP,
        Service
    }
}
