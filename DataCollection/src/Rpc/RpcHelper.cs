/*
 * Process-wide singleton that starts this process's RPC server, launches DataProvider.exe from the
 * deploy folder, and holds an RPC client for outgoing requests. ReconectToServer must run before
 * MakeRequest or MakeRequest2, because it creates the client and raises OnRpcConnected. Until
 * then, those calls fail inside their catch and return an empty string. Requests go out as a JSON
 * tuple of contract, request and an empty third item, and the Payload of the deserialized Response
 * is returned.
 */
namespace DataCollection.Rpc
{
    using System;
    using System.IO;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using Logging;
    using Newtonsoft.Json;

    public delegate void OnRpcConnectedDelegate();

    public class RpcHelper
    {
        public static RpcHelper Instance { get; } = new RpcHelper();
        public static event OnRpcConnectedDelegate OnRpcConnected;

        private RpcClientEx _rpc_client;
        RpcService _rpc_server;
        /// <summary>
        /// Private, so Instance is the only object of this class.
        /// </summary>
        RpcHelper()
        {

        }
        public void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                _rpc_server = new RpcService();
                // The start result is only logged; the data provider is launched whether or not
                // the server started.
                var isStarted = _rpc_server.Start(Constants.RPC_ENDPOINT_GUID);
                Logger.Log(Logger.LogSeverity.Info, $"Initialize rpc server started: {isStarted}");

                LaunchDataProvider();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        /// <summary>
        /// Only writes log entries; it does not stop the server or release the client.
        /// </summary>
        public void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Finalize begin");
            Logger.Log(Logger.LogSeverity.Info, "Finalize end");
        }

        public void LaunchDataProvider()
        {
            Logger.Log(Logger.LogSeverity.Info, "LaunchDataProvider begin");
            try
            {
                // The launcher is disposed right after the launch call returns.
                using (var launcher = new ProcessUtil.ProcessLauncher())
                {
                    string dataProviderPath = Path.Combine(Constants.DEPLOY_FOLDER, "DataProvider.exe");
                    var p = launcher.LaunchUserProcess(dataProviderPath, string.Empty, null, true, false);
                    Logger.Log(Logger.LogSeverity.Info, $"LaunchDataProvider launch dataprovider: {p.Id}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "LaunchDataProvider has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "LaunchDataProvider end");
        }

        public void ReconectToServer(string endpoint)
        {
            Logger.Log(Logger.LogSeverity.Info, "ReconectToServer begin, endpoint:" + endpoint);
            try
            {
                // Replaces any previous client; subscribers are notified only when the new client
                // was constructed without an exception.
                _rpc_client = new RpcClientEx(endpoint);
                OnRpcConnected?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ReconectToServer has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "ReconectToServer end");
        }

        /// <summary>
        /// 使用同步方式发送请求
        /// </summary>
        public string MakeRequest(string contract, string request)
        {
            Logger.Log(Logger.LogSeverity.Info, "MakeRequest begin");
            var retValue = string.Empty;
            try
            {
                // Newtonsoft serializes the Tuple as an object with Item1, Item2 and Item3
                // properties; the third item is always empty here.
                var requestJson = JsonConvert.SerializeObject(new Tuple<string, string, string>(contract, request, string.Empty));
                var response = _rpc_client.MakeRequest(requestJson, null);
                var r = JsonConvert.DeserializeObject<Response>(response);
                // The ErrorCode check only feeds this log line; the payload is returned either
                // way.
                var reconnect_successed = r != null && r.ErrorCode != 1722;
                Logger.Log(Logger.LogSeverity.Info, $"MakeRequest reconnect success: {reconnect_successed}");
                // A null or unparsable response throws here and leads to an empty string.
                retValue = r.Payload;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "MakeRequest has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "MakeRequest end, retValue:" + retValue);
            return retValue;
        }

        /// <summary>
        /// Builds the same request and returns the same result as MakeRequest, without the begin,
        /// end and status log lines.
        /// </summary>
        public string MakeRequest2(string contract, string request)
        {
            var retValue = string.Empty;
            try
            {
                var requestJson = JsonConvert.SerializeObject(new Tuple<string, string, string>(contract, request, string.Empty));
                var response = _rpc_client.MakeRequest(requestJson, null);
                var r = JsonConvert.DeserializeObject<Response>(response);
                retValue = r.Payload;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "MakeRequest has exception: " + ex.Message);
            }
            return retValue;
        }
    }
}
