/*
 * Answers the usage_situation_1 contract's lcd_brightness command with the brightness value from
 * the data collection library as text.
 */
using Evritra.VantageService.Utilities.Contract;
using CALTETIXDataCollectionLib;

namespace DataCollection.Rpc.Handler
{
    internal class UsageSituation1Handler
    {
        public const string Contract = "usage_situation_1";

        /// <summary>
        /// Responses always carry Succeeded; an unknown command or a thrown exception leaves the
        /// payload empty, which callers must treat as no reading.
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
                    case "lcd_brightness":
                        // The 0 argument is passed to the library as is, and the result is turned
                        // into text with ToString.
                        resp.Payload = UsageSituation.GetLCDBrightness(0).ToString();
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
