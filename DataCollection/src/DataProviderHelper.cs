/*************start add for RE47444*************/
using DataCollection.Rpc;
using Logging;
using System;
using System.Diagnostics;
using static Logging.Logger;

namespace DataCollection
{
    public class DataProviderHelper
    {
        /// <summary>
        /// The private constructor makes this the only instance, created once when the type is
        /// first initialized.
        /// </summary>
        public static DataProviderHelper Instance { get; } = new DataProviderHelper();


        private DataProviderHelper()
        {
        }

        /// <summary>
        /// Passes the contract and command pair to RpcHelper.MakeRequest and returns its reply. If
        /// the request throws, only the message is logged and the caller gets an empty string, so
        /// an empty result cannot be told apart from a failure.
        /// </summary>
        public string RequestData(String contract, String command)
        {
            Logger.Log(LogSeverity.Debug, "RequestData begin, contract:" + contract + ", command:"+command);
            string retValue = string.Empty;

            try
            {
                retValue = RpcHelper.Instance.MakeRequest(contract, command);
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "RequestData has exception: " + e.Message); 
            }
            Logger.Log(LogSeverity.Debug, "RequestData end, retValue:" + retValue);

            return retValue;
        }
    }
}
/*************end add for RE47444*************/
