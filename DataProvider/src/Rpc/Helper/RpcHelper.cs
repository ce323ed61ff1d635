/*
 * Sends messages, such as the ReConnect message carrying the DataProvider's own endpoint, through
 * one shared client to a fixed endpoint, and returns the reply.
 */
using System;

namespace DataCollection.Rpc
{
    /// <summary>
    /// Sends the DataProvider's messages to the add-in's endpoint.
    /// </summary>
    public class RpcHelper
    {
        public static RpcHelper Instance { get; } = new RpcHelper();

        private readonly Evritra.Vantage.RpcClient _rpc_client = new Evritra.Vantage.RpcClient("1B730CEB-F3EB-4A63-86F5-17FF8841F572");

        public string SendMessageToServer(string message)
        {
            try
            {
                // Passes no progress or heartbeat callback.
                return _rpc_client.MakeRequest(message, null, null);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "SendMessageToServer has exception: " + ex.Message);
                // A failed call returns an empty string, not null.
                return string.Empty;
            }
        }
    }
}
