/*
 * Parses one JSON message from the DataProvider and routes it by its "type/function" pair. A
 * reconnect goes to RpcHelper, each data-change notification is decoded and passed to its item's
 * change handler, and BatteryAI requests go to BatteryAIHandler. An unmatched pair gets error 404.
 * The answer travels in the serialized Response, and the method itself returns true whenever it
 * finishes.
 */
namespace DataCollection.Rpc
{
    using System;
    using System.Threading;
    using DataCollection.DataItems.Sku_hw;
    using DataCollection.DataItems.State_other1;
    using DataCollection.DataItems.State_overall;
    using DataCollection.Rpc.Handler;
    using Evritra.VantageService.Utilities.Contract;
    using Logging;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Hands one message, {"type": contract, "function": command, "data": payload} as the
    /// DataProvider sends it, to its handler: the reconnect, the DataProvider's data changes to the
    /// items, and BatteryAI's requests.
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
            Logger.Log(Logger.LogSeverity.Info, "RequestMade begin");
            // A request that is not valid JSON makes JObject.Parse throw, so no response is set
            // and the exception leaves the method.
            var message = JObject.Parse(request);
            // A missing member reads as null, so the switch key becomes something like "/x" and
            // falls to the 404 default.
            string contract = (string)message["type"], command = (string)message["function"], data = (string)message["data"];
            // The success result is the default; notification cases keep it, and only the
            // BatteryAI case replaces it.
            var resp = new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = string.Empty, Type = ResponseType.Final };
            switch (contract + "/" + command)
            {
                case Constants.CONTRACT_RECONNECT + "/" + Constants.COMMAND_CONNECTTOSERVER:
                    // data is the endpoint GUID the DataProvider chose and sent with
                    // ReConnect/ConnectToServer when it started.
                    RpcHelper.Instance.ReconectToServer(data);
                    break;
                case Constants.CONTRACT_DATACHANGE + "/" + Constants.COMMAND_ALSSTATECHANGED:
                    AlsData.Instance.OnAlsStateChanged(JsonConvert.DeserializeObject<AlsInfo>(data).newState);
                    break;
                case Constants.CONTRACT_DATACHANGE + "/" + Constants.COMMAND_CAMERASTATECHANGED:
                    CameraData.Instance.OnCameraStateChanged(JsonConvert.DeserializeObject<CameraInfo>(data).newState);
                    break;
                case Constants.CONTRACT_DATACHANGE + "/" + Constants.COMMAND_DISPLAYSIZECHANGED:
                    DisplaySizeData.Instance.UpdateDisplaySize(data);
                    break;
                case Constants.CONTRACT_DATACHANGE + "/" + Constants.COMMAND_DISPLAYCOUNTSTATECHANGED:
                    // data is plain integer text here, and int.Parse throws on anything else.
                    SecondDisplayData.Instance.OnDisplayCountChanged(int.Parse(data));
                    break;
                case Constants.CONTRACT_DATACHANGE + "/" + Constants.COMMAND_SYSTEMEXECUTIONSTATECHANGED:
                    // Only data's "state" member is read; MovieFlagData ignores a value equal to
                    // the state it already holds.
                    MovieFlagData.Instance.OnSystemExecutionStateChanged(JObject.Parse(data)["state"].ToObject<CALTETIXDataCollectionLib.Models.SystemExecutionState>());
                    break;
                case Constants.CONTRACT_BATTERYAI + "/" + Constants.COMMAND_GETVISUALPROCESSDATAS:
                    // The handler's Response, including its error code, replaces the default.
                    resp = BatteryAIHandler.HandleCommand(command, data);
                    break;
                default:
                    resp.ErrorCode = 404;
                    resp.ErrorDesc = "CommandNotSupported";
                    break;
            }
            response = resp.ToJson();
            Logger.Log(Logger.LogSeverity.Info, "RequestMade end");
            return true;
        }

        public void Dispose()
        {
        }
    }
}
