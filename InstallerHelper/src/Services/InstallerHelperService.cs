/*
 * Hosts the helper's RPC endpoint. It parses requests from trusted client processes from JSON and
 * hands them to VantageServiceInstallResponder when their contract matches. The constructor shares
 * the exit event with the responder, and Start creates the server that Stop later stops.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService.InstallerHelper.Services.ContractHandler;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class InstallerHelperService
    {
        private const string EndPoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";
        private Vantage.RpcServer _rpcServerCtrl;

        public InstallerHelperService(ManualResetEvent exitEvent)
        {
            VantageServiceInstallResponder.ExitEvent = exitEvent;
        }

        public void Start()
        {
            _rpcServerCtrl = new Vantage.RpcServer(EndPoint);

            // A failed start is only logged; the helper keeps running and still waits for the
            // service process to exit.
            if (!_rpcServerCtrl.Start(HandleRequest))
            {
                Logger.Error("Start RPC server failed.");
            }
        }

        public void Stop()
        {
            _rpcServerCtrl.Stop();
        }

        /// <summary>
        /// Returns true in every case and passes the outcome in response. Untrusted callers, other
        /// contracts and exceptions thrown while parsing or handling all leave an empty string; a
        /// null result from the handler gives null.
        /// </summary>
        private bool HandleRequest(string request, out string response, uint clientPid)
        {
            response = null;

            try
            {
                response = string.Empty;
                if (!clientPid.IsTrusted())
                {
                    return true;
                }

                Logger.Info("Request received: " + JsonUtil.Prettify(request));
                var requestObj = Serialization<Request>.FromJson(request);
                var contract = requestObj.Contract;
                var command = requestObj.Command;
                var payload = requestObj.Payload;

                if (contract == VantageServiceInstallResponder.Contract)
                {
                    Response result = VantageServiceInstallResponder.HandleCommand(command, payload);
                    response = result?.ToJson();
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Exception while HandleRequest. ErrMsg: " + e.Message);
            }

            return true;
        }
    }
}
