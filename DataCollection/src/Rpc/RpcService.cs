/*
 * Hosts an RPC server on an endpoint and hands each incoming request to a new MessageDispacher,
 * built with the shared cancel event and the caller's process id. Start returns false when the
 * server cannot start or its construction throws. RequestMade returns false with a null response
 * when dispatch throws.
 */
namespace DataCollection.Rpc
{
    using System;
    using System.Threading;
    using Evritra.VantageService.Utilities;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using Logging;

    public class RpcService
    {
        /// <summary>
        /// One cancel event shared by every dispatcher this service creates.
        /// </summary>
        private readonly ManualResetEventSlim _rpc_cancel_event = new ManualResetEventSlim(false);
        private Evritra.Vantage.RpcServer _rpc_server;
        private string _end_point = string.Empty;

        public bool Start(string endpoint = Constants.RPC_ENDPOINT_GUID)
        {
            Logger.Log(Logger.LogSeverity.Info, "Start begin");
            var retValue = false;
            try
            {
                _end_point = endpoint;
                _rpc_server = new Evritra.Vantage.RpcServer(endpoint);
                // Registers RequestMade as the handler for all incoming requests on this endpoint.
                retValue = _rpc_server.Start(RequestMade);

                if (!retValue)
                {
                    LogUtil.Logger.Error("not able to start RPC server, endpoint might be occupied by another process");
                }
             }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Start has exception: "+ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, $"Start end, retValue:{retValue}");
            return retValue;
        }

        private bool RequestMade(string request, out string response, uint clientPid)
        {
            Logger.Log(Logger.LogSeverity.Info, "RequestMade begin");
            bool retValue = false;
            response = null;
            try
            {
                // A new dispatcher for each request, disposed once it has produced the response.
                using (var msgDispacher = new MessageDispacher(_rpc_cancel_event, clientPid))
                {
                    retValue = msgDispacher.RequestMade(request, out response);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RequestMade has exception: "+ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, $"RequestMade end, retValue:{retValue}");
            return retValue;
        }
    }
}
