/*
 * Wraps one RPC client bound to an endpoint and sends a request string in a blocking call or as a
 * task, returning the response string. Exceptions are logged instead of thrown: the blocking call
 * then returns an empty string and the task yields null. A static helper decodes UTF-8 byte
 * payloads.
 */
namespace DataCollection.Rpc
{
    using System;
    using System.Text;
    using System.Threading.Tasks;
    using Evritra.VantageService.Utilities;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;

    public class RpcClientEx
    {
        public Evritra.Vantage.RpcClient _rpcClient;
        /// <summary>
        /// Binds to the same fixed endpoint that RpcService.Start uses by default.
        /// </summary>
        public RpcClientEx()
        {
             _rpcClient = new Evritra.Vantage.RpcClient(Constants.RPC_ENDPOINT_GUID);
        }
        public RpcClientEx(string endpoint)
        {
            _rpcClient = new Evritra.Vantage.RpcClient(endpoint);
        }

        public Task<string> MakeRequestAsync(string request)
        {
            // Runs the blocking call on the thread pool; both callbacks only return Success, so
            // progress data is discarded.
            return Task.Run(() =>
            {
                try
                {
                    return _rpcClient.MakeRequest(request, new Evritra.Vantage.RpcClient.ProgressCallBack(process =>
                    {
                        return Evritra.Vantage.RpcCommon.RpcCallbackResult.Success;
                    }), new Evritra.Vantage.RpcClient.HeartBeatCallBack(() =>
                    {
                        return Evritra.Vantage.RpcCommon.RpcCallbackResult.Success;
                    }));
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.ToString());
                    return null;
                }
            });
        }

        public string MakeRequest(string request, ImmediateResponse immediateResponse = null)
        {
            var retValue = string.Empty;
            try
            {
                // Each progress payload is forwarded to immediateResponse when one is given; no
                // heartbeat callback is passed.
                retValue = _rpcClient.MakeRequest(request, new Evritra.Vantage.RpcClient.ProgressCallBack(data =>
                {
                    if (immediateResponse != null)
                    {
                        immediateResponse(data);
                    }
                    return Evritra.Vantage.RpcCommon.RpcCallbackResult.Success;
                }), null);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.ToString());
            }

            return retValue;
        }

        public delegate void ImmediateResponse(string progressResponse);
        /// <summary>
        /// Decodes UTF-8; throws ArgumentNullException for null and ArgumentException for an empty
        /// array instead of returning an empty string.
        /// </summary>
        internal static string RetrieveString(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (data.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(data));
            }
            return Encoding.UTF8.GetString(data);
        }
    }
}
