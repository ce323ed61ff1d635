/*
 * Pushes the display size to the server whenever Windows reports a change in display settings.
 * WatchData subscribes the handler to SystemEvents.DisplaySettingsChanged and UnWatchData removes
 * it, while Initialize and Finialize only log. On each event the handler reads the current size
 * from the hardware library and sends it as a DataChange message through RpcHelper, logging rather
 * than throwing on failure.
 */
using System;
using DataCollection.Rpc;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DataCollection.DataHelper
{
    internal class DisplaySizeProxyHelper
    {
        public static DisplaySizeProxyHelper Instance { get; } = new();
        private DisplaySizeProxyHelper()
        {
        }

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

        /// <summary>
        /// Each call adds another subscription, so calling it twice without UnWatchData in between
        /// makes every settings change send two messages.
        /// </summary>
        public void WatchData()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "WatchData begin");
            try
            {
                SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "WatchData has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "WatchData end");
        }
        /// <summary>
        /// Removing a handler that was never added has no effect on a .NET event, so this may run
        /// even if WatchData did not.
        /// </summary>
        public void UnWatchData()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
               "UnWatchData begin");
            try
            {
                SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "UnWatchData has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
               "UnWatchData end");
        }
        #region
        /// <summary>
        /// The size is read fresh inside the handler because the event arguments carry no data; it
        /// is the same value the sku_hw get_screen_size command returns.
        /// </summary>
        public void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                 "SystemEvents_DisplaySettingsChanged begin");
            try
            {
                // Unlike the ALS message, data is placed in the message as returned, not
                // serialized separately first.
                var msg = new
                {
                    type = "DataChange",
                    function = "DisplaySizeChanged",
                    data = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetDisplaySize()
                };
                RpcHelper.Instance.SendMessageToServer(JsonConvert.SerializeObject(msg));
            }
            catch (Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "SystemEvents_DisplaySettingsChanged has exception: " + exc.Message);
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                 "SystemEvents_DisplaySettingsChanged end");
        }
        #endregion
    }
}
