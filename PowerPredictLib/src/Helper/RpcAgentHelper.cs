/*
 * Singleton that forwards a contract and command pair to one registered delegate and returns its
 * string reply.
 */
using Logging;
using System;
using static Logging.Logger;

namespace PowerPredictLib.Helper
{
    public class RpcAgentHelper
    {
        private Func<string, string, string> _func;

        public static RpcAgentHelper Instance { get; } = new RpcAgentHelper();
        public void RegistRpcAgent(Func<string, string, string> func)
        {
            _func = func;
        }

        /// <summary>
        /// With no delegate registered, the null-conditional call makes the result null, not empty.
        /// If the delegate throws, the exception is logged and the empty string is returned.
        /// </summary>
        public string MakeRequest(string contract, string command)
        {
            string msg = string.Empty;
            try
            {
                msg = (string)(_func?.DynamicInvoke(contract, command));
            }
#pragma warning disable CS0168
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "RpcAgentHelper MakeRequest has an exception :" + ex.Message);
            }
#pragma warning restore CS0168
            return msg;
        }
    }
}
