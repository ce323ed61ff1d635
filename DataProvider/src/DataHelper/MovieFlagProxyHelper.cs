/*
 * Keeps no state of its own. WatchData registers OnSystemExecutionStateChanged with StateOverall,
 * UnWatchData unregisters it, and GetSystemExecutionState polls the current value, with
 * NoUnDefined as the fallback. Each change is sent to the server through RpcHelper as a DataChange
 * message whose data is the state serialized under the key state. Initialize and Finialize only
 * log, so WatchData has no setup step to wait for. Every call into the library is wrapped so that
 * exceptions are logged rather than thrown.
 */
using DataCollection.Rpc;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.Models;

namespace DataCollection.DataHelper
{
    /// <summary>
    /// Singleton that exposes the system execution state and pushes its changes to the server.
    /// </summary>
    internal class MovieFlagProxyHelper
    {
        /// <summary>
        /// The constructor is private, so all callers share this single instance.
        /// </summary>
        public static MovieFlagProxyHelper Instance { get; } = new();
        private MovieFlagProxyHelper()
        {
        }

        /// <summary>
        /// Unlike the camera and light-sensor helpers, there is no support check here, so nothing
        /// gates watching.
        /// </summary>
        public void Initialize()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Initialize begin");

            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "Initialize end");
        }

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
                // 5000L is handed to the library along with the callback; its meaning is defined
                // there.
                StateOverall.RegisterSystemExecutionStateChanged(OnSystemExecutionStateChanged, 5000L);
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
                // This runs unconditionally, even when WatchData never registered or its
                // registration threw.
                StateOverall.UnregisterSystemExecutionStateChanged();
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
        /// Returns NoUnDefined when the library call throws.
        /// </summary>
        public SystemExecutionState GetSystemExecutionState()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
             "GetSystemExecutionState begin");
            // This seed is what callers receive when the library call throws.
            SystemExecutionState state = SystemExecutionState.NoUnDefined;
            try
            {
                state = StateOverall.GetSystemExecutionState();
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "GetSystemExecutionState has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              $"GetSystemExecutionState end, state:{state}");
            return state;
        }
        #region private
        /// <summary>
        /// The state is nested as a JSON string inside the message, so the server decodes data
        /// twice.
        /// </summary>
        private static void OnSystemExecutionStateChanged(SystemExecutionState newState)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              $"OnSystemExecutionStateChanged begin,newState:{newState}");
            try
            {
                // The key is state, not newState as in the camera and light-sensor messages, so
                // the server reads a different field name for this function.
                var info = new
                {
                    state = newState
                };

                var message = new
                {
                    type = "DataChange",
                    function = "OnSystemExecutionStateChanged",
                    data = JsonConvert.SerializeObject(info)
                };
                // A failed send is logged below and the change is not resent.
                RpcHelper.Instance.SendMessageToServer(JsonConvert.SerializeObject(message));
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "OnSystemExecutionStateChanged has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "OnSystemExecutionStateChanged end");
        }
        #endregion
    }
}
