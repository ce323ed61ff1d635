/*
 * Decodes one add-in request, a three-string Tuple serialized as JSON, and dispatches on its first
 * item. The command and payload go to the handler whose Contract equals that item, and any other
 * contract gets 404 ContractNotSupported. The handler's Response is serialized back, and the
 * method returns true.
 */
using DataCollection.Rpc.Handler;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace DataCollection.Rpc
{
    /// <summary>
    /// Hands one request of the add-in, (contract, command, payload) as its RpcHelper sends it, to
    /// the handler of the contract.
    /// </summary>
    public class MessageDispacher : IDisposable
    {
        private readonly ManualResetEventSlim _cancel_event;
        private readonly uint _client_pid;

        public MessageDispacher(ManualResetEventSlim cancelEvent, uint clientPid)
        {
            _cancel_event = cancelEvent;
            _client_pid = clientPid;
        }

        public bool RequestMade(string request, out string response)
        {
            // Json.NET reads the Tuple from its Item1, Item2 and Item3 members; the deconstruction
            // maps these to contract, command and payload, in that order.
            var (contract, command, payload) = JsonConvert.DeserializeObject<Tuple<string, string, string>>(request);
            Response resp;
            // Each handler's Contract must be a compile-time constant string to serve as a case
            // label.
            switch (contract)
            {
                case AppHandler.Contract: resp = AppHandler.HandleCommand(command, payload); break;
                case SkuHwHandler.Contract: resp = SkuHwHandler.HandleCommand(command, payload); break;
                case StateOther1Handler.Contract: resp = StateOther1Handler.HandleCommand(command, payload); break;
                case UsageSituation1Handler.Contract: resp = UsageSituation1Handler.HandleCommand(command, payload); break;
                default:
                    resp = new Response { ErrorCode = 404, ErrorDesc = "ContractNotSupported", Payload = string.Empty, Type = ResponseType.Final };
                    break;
            }
            response = resp.ToJson();
            return true;
        }

        /// <summary>
        /// Nothing is held, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
