/*
 * Answers the sku_hw contract's single command, get_screen_size, with the display size from the
 * hardware library.
 */
using Evritra.VantageService.Utilities.Contract;

namespace DataCollection.Rpc.Handler
{
    public class SkuHwHandler
    {
        public const string Contract = "sku_hw";

        /// <summary>
        /// Logs the command and payload on entry and the result on exit; unknown commands and
        /// exceptions still return Succeeded with an empty payload.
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
                    case "get_screen_size":
                        resp.Payload = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetDisplaySize();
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
