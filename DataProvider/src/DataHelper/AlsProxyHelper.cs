/*
 * Reports ambient light sensor state changes to the server through one shared instance. Initialize
 * asks the library once whether the sensor is supported and caches the answer in AlsSupport.
 * WatchData and UnWatchData register or drop the library callback only when that cached flag is
 * true, so Initialize must run first or neither does anything. Each state change reaches
 * OnAlsStateChanged, which wraps the new state in a DataChange message and sends it through
 * RpcHelper. Every method catches and logs its own exceptions instead of throwing.
 */
using DataCollection.Rpc;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Models;

namespace DataCollection.DataHelper
{
    internal class AlsProxyHelper
    {
        public static AlsProxyHelper Instance { get; } = new();

        /// <summary>
        /// Stays false until Initialize succeeds; StateOther1Handler's als_issupport command
        /// returns this cached value rather than querying the sensor again.
        /// </summary>
        public bool AlsSupport { get; set; }

        private AlsProxyHelper()
        {
        }

        public void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Initialize begin");
            try
            {
                // If the query throws, AlsSupport keeps its previous value (false on a fresh
                // instance), so WatchData later skips registration without any further log line.
                AlsSupport = StateOthter1.IsSupportAmbientLightSensor();
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "Initialize has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Initialize end");
        }

        /// <summary>
        /// Only logs; dropping the library callback is done by UnWatchData, not here.
        /// </summary>
        public void Finialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Finialize begin");

            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Finialize end");
        }

        public void WatchData()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "WatchData begin");
            try
            {
                if (AlsSupport)
                {
                    StateOthter1.RegisterAdaptiveDisplayBrightnessStateChanged(OnAlsStateChanged);
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "WatchData has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "WatchData end");
        }
        public void UnWatchData()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "UnWatchData begin");
            try
            {
                if (AlsSupport)
                {
                    StateOthter1.UnregisterAdaptiveDisplayBrightnessStateChanged();
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "UnWatchData has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "UnWatchData end");
        }

        /// <summary>
        /// Static, so it can be handed to the library as a callback without holding an instance.
        /// </summary>
        public static void OnAlsStateChanged(AdaptiveDisplayBrightnessState newState)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              $"OnAlsStateChanged begin, newState:{newState}");
            try
            {
                var info = new
                {
                    newState = newState
                };
                // data holds the state already serialized to a JSON string, so the outer message
                // carries JSON inside a string field and receivers must parse it twice.
                var message = new
                {
                    type = "DataChange",
                    function = "OnAlsStateChanged",
                    data = JsonConvert.SerializeObject(info)
                };
                RpcHelper.Instance.SendMessageToServer(JsonConvert.SerializeObject(message));
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "OnAlsStateChanged has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "OnAlsStateChanged end");
        }
    }
}
