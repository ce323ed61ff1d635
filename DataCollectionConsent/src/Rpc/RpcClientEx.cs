/*
 * Defines the JSON message shapes sent to an RPC service and a thin wrapper over RpcClient. A
 * caller serialises a model such as RegistryModel into RpcRequest.payload, serialises the
 * RpcRequest, and passes the string to MakeRequest or MakeRequestAsync. Both methods log
 * exceptions instead of throwing. On failure, MakeRequest returns an empty string and
 * MakeRequestAsync returns null.
 */
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace DataCollection.Rpc
{
    [DataContract]
    public sealed class RpcRequest
    {
        /// <summary>
        /// Defaults to empty strings so a field that is never set serialises as "" rather than
        /// null.
        /// </summary>
        public RpcRequest()
        {
            contract = "";
            command = "";
            payload = "";
        }

        [DataMember(Name = "contract")]
        public string contract { get; set; }

        [DataMember(Name = "command")]
        public string command { get; set; }

        [DataMember(Name = "payload")]
        public string payload { get; set; }
    }

    /// <summary>
    /// Newtonsoft honours DataContract, so only the DataMember fields are written, under the names
    /// given. The value field is object so it can hold any registry data type. registryValueKind is
    /// written as its enum number, for example 4 for DWord.
    /// </summary>
    [DataContract]
    public class RegistryModel
    {
        [DataMember(Name = "Path")]
        public string Path;
        [DataMember(Name = "key")]
        public string key;
        [DataMember(Name = "value")]
        public object value;
        [DataMember(Name = "registryValueKind")]
        public Microsoft.Win32.RegistryValueKind registryValueKind;
    }

    [DataContract]
    public class DialogModel
    {
        [DataMember(Name = "name")]
        public string name;
        [DataMember(Name = "type")]
        public string type;
    }

    public class RpcClientEx
    {
        public RpcClient _rpcClient;
        /// <summary>
        /// Endpoint identifier passed to RpcClient. Each RpcClientEx creates its own RpcClient for
        /// it in the constructor.
        /// </summary>
        public string serverPoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        public RpcClientEx()
        {
            _rpcClient = new RpcClient(serverPoint);
        }

        public async Task<string> MakeRequestAsync(string request)
        {
            // Runs the blocking call on the thread pool. Both callbacks only report Completed, so
            // any progress data is ignored.
            return await Task.Run(() =>
            {
                try
                {
                    return _rpcClient.MakeRequest(request,
                    (string process) => { return RpcCallbackResult.Completed; },
                    () => { return RpcCallbackResult.Completed; });
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.ToString());
                    return null;
                }
            });
        }

        // マルチレスポンスの次レスポンスを受け取るコールバック
        public delegate void  ImmediateResponse(string progressResponse);

        /// <summary>
        /// RPCリクエスト
        /// </summary>
        /// <param name="request"></param>
        /// <param name="immediateResponse"></param>
        /// <returns></returns>
        public string MakeRequest(string request, ImmediateResponse immediateResponse)
        {
            // Starts empty, so a call that throws returns "" rather than null.
            string result = string.Empty;
            try
            {
                // Each additional response reaches the first callback and is forwarded to
                // immediateResponse when one is given. The second callback is passed as null here,
                // unlike in MakeRequestAsync.
                result = _rpcClient.MakeRequest(request,
                (string data) =>
                {
                    // マルチレスポンスは、このコールバックに呼ばれる
                    if(immediateResponse != null)
                    {
                        immediateResponse(data);
                    }
                    return RpcCallbackResult.Completed;
                }, null);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.ToString());
            }
            return result;
        }

        internal static string RetrieveString(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length == 0)
                throw new ArgumentException("Value cannot be an empty collection.", nameof(data));

            return Encoding.UTF8.GetString(data);
        }
    }
}
