/*
 * Answers the state_other1 contract by reading state from the proxy helper singletons: ALS and
 * camera support, camera state, display count and system execution state. Each command writes its
 * value into the payload as ToString text, except the execution state, which is serialized to
 * JSON. Every answer is logged before it is returned.
 */
using DataCollection.DataHelper;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Models;

namespace DataCollection.Rpc.Handler
{
    public class StateOther1Handler
    {
        public const string Contract = "state_other1";

        /// <summary>
        /// Unknown commands and exceptions return Succeeded with an empty payload, so callers can
        /// only detect failure from that empty payload.
        /// </summary>
        public static Response HandleCommand(string command, string payload)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                "HandleCommand begin, command:" + command + ", payload:" + payload);
            var resp = new Response
            {
                ErrorCode = (uint)ErrorCodes.Succeeded,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.MqttOnly
            };
            try
            {
                switch (command)
                {
                    // bool.ToString gives "True" or "False" with a capital letter, not JSON true
                    // or false.
                    case "als_issupport":
                    {
                        // A cached flag, not a fresh query: it stays False until
                        // AlsProxyHelper.Initialize has run and succeeded.
                        var support = AlsProxyHelper.Instance.AlsSupport;
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            $"HandleCommand, als support:{support}");
                        resp.Payload = support.ToString();
                    }
                        break;
                    case "camera_issupport":
                    {
                        var support = CameraProxyHelper.Instance.CameraSupport;
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            $"HandleCommand, camera support:{support}");
                        resp.Payload = support.ToString();
                    }
                    break;
                    case "get_camera_state":
                    {
                        var state = CameraProxyHelper.Instance.GetCameraState();
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            $"HandleCommand, camera state:{state}");
                        resp.Payload = state.ToString();
                    }
                    break;
                    case "get_display_count":
                    {
                        var count = SecondDisplayProxyHelper.Instance.GetDisplayCount();
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            $"HandleCommand, display count:{count}");
                        resp.Payload = count.ToString();
                        }
                    break;
                    case "get_system_executionstate":
                    {
                        var state = MovieFlagProxyHelper.Instance.GetSystemExecutionState();
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            $"HandleCommand, execution state:{state}");
                        resp.Payload = JsonConvert.SerializeObject(state);
                        }
                    break;
                    default:
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Warn,
                            "HandleCommand unkown command:" + command);
                        break;
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "HandleCommand has exception: " + exc.Message);
            }

            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
              "HandleCommand end, payload:" + resp.Payload);

            return resp;
        }
    }
}
