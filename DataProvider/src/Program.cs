using DataCollection.DataHelper;
using DataCollection.Rpc;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace DataCollection
{
    /// <summary>
    /// The DataProvider: serves the add-in's requests on an endpoint of its own, tells the add-in
    /// that endpoint, and pushes the proxy helpers' changes to it.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "DataProvider begin");
            var endpoint = Guid.NewGuid().ToString().ToUpperInvariant();
            new RpcService().Start(endpoint);
            RpcHelper.Instance.SendMessageToServer(JsonConvert.SerializeObject(new
            {
                type = "ReConnect",
                function = "ConnectToServer",
                data = endpoint
            }));

            AlsProxyHelper.Instance.Initialize();
            AlsProxyHelper.Instance.WatchData();
            CameraProxyHelper.Instance.Initialize();
            CameraProxyHelper.Instance.WatchData();
            DisplaySizeProxyHelper.Instance.Initialize();
            DisplaySizeProxyHelper.Instance.WatchData();
            MovieFlagProxyHelper.Instance.Initialize();
            MovieFlagProxyHelper.Instance.WatchData();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
