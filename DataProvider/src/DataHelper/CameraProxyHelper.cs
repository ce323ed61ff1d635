/*
 * Initialize asks the library once whether a camera exists and stores the answer in CameraSupport.
 * WatchData and UnWatchData read that flag to decide whether to register or unregister
 * OnCameraStateChanged with the library. Each camera change then reaches the server as a
 * DataChange message through RpcHelper. GetCameraState serves direct queries, falling back to
 * NotUse. Initialize, WatchData, UnWatchData and both state methods catch and log exceptions
 * instead of throwing, so a failure shows up only in the log.
 */
using DataCollection.Rpc;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.Helper;

namespace DataCollection.DataHelper
{
    /// <summary>
    /// Singleton that caches camera support, answers state queries and forwards camera changes to
    /// the server.
    /// </summary>
    internal class CameraProxyHelper
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and every caller shares its
        /// CameraSupport flag.
        /// </summary>
        public static CameraProxyHelper Instance { get; } = new();

        /// <summary>
        /// It defaults to false and stays false if Initialize's library call throws, so WatchData
        /// then registers nothing. Because the setter is public, changing it between WatchData and
        /// UnWatchData means unregistering no longer mirrors registering.
        /// </summary>
        public bool CameraSupport { get; set; }

        private CameraProxyHelper()
        {
        }

        /// <summary>
        /// Must run before WatchData, which registers only when CameraSupport is true.
        /// </summary>
        public void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Initialize begin");
            try
            {
                // If this call throws, the flag keeps whatever value it held before.
                CameraSupport = StateOthter1.IsSupportCamera();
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
        /// Finialize does no cleanup; the callback is removed only by UnWatchData, which has to be
        /// called on its own.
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
                if (CameraSupport)
                {
                    // A static method group is passed, so the callback needs no instance.
                    StateOthter1.RegisterCameraStateChanged(OnCameraStateChanged);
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
                // Uses the same flag as WatchData so unregistering matches registering.
                if (CameraSupport)
                {
                    StateOthter1.UnregisteryCameraStateChanged();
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
        #region public 

        /// <summary>
        /// Returns NotUse when the library call throws, so a failure reads the same as an idle
        /// camera.
        /// </summary>
        public CameraMonitor.CameraState GetCameraState()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
             "GetCameraState begin");
            // This seed is the value returned when the library call throws.
            CameraMonitor.CameraState state = CameraMonitor.CameraState.NotUse;
            try
            {
                state = StateOthter1.GetCameraState();
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "GetCameraState has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              $"GetCameraState end, state:{state}");
            return state;
        }
        #endregion
        #region private
        /// <summary>
        /// The state goes in as a nested JSON string, so the server decodes data twice.
        /// </summary>
        private static void OnCameraStateChanged(CameraMonitor.CameraState newState)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              $"OnCameraStateChanged begin, newState:{newState}");
            try
            {
                var info = new
                {
                    newState = newState
                };

                // Data holds the inner object already serialized as text, so the outer
                // SerializeObject escapes its quotes rather than nesting an object.
                var message = new
                {
                    type = "DataChange",
                    function = "OnCameraStateChanged",
                    data = JsonConvert.SerializeObject(info)
                };
                // A send failure is caught and logged below with no retry, and the callback
                // returns normally.
                RpcHelper.Instance.SendMessageToServer(JsonConvert.SerializeObject(message));
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "OnCameraStateChanged has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "OnCameraStateChanged end");
        }
        #endregion
    }
}
