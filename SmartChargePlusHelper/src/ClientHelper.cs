/*
 * Keeps a process-wide registry of client processes, each paired with an RPC client built from the
 * endpoint it registered, with every access guarded by one static lock. A client joins by process
 * id, which subscribes to that process's Exited event so OnProcessExit can drop it; explicit
 * removal and failed requests drop entries too. Requests go only to a client whose process runs in
 * the active console session: SendRequest returns the raw reply text, SendRequestAsync
 * deserializes it into Response. Registering a client also starts a network scan in the
 * background.
 */
using Evritra.VantageService.Utilities.Contract;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using DataCollection.Rpc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SmartChargePlus.Helper
{
    /// <summary>
    /// One tracked client; lookups match on process.Id or process.SessionId, and rpcClientEx is
    /// what requests go through.
    /// </summary>
    public class ClientInstance
    {
        public string endPoint;
        public Process process;
        public RpcClientEx rpcClientEx;
    }

    public class ClientHelper
    {
        /// <summary>
        /// Read and written only while holding Locker; uniqueness by process id is enforced only in
        /// AddConnectedClient.
        /// </summary>
        private static readonly List<ClientInstance> ConnectedClients = new List<ClientInstance>();
        private static readonly object Locker = new object();

        public static void AddConnectedClient(int pid, string endPoint)
        {
            lock (Locker)
            {
                // A second registration for the same pid is ignored, so the first endpoint stays
                // in use.
                if (ConnectedClients.Any(o => o.process.Id == pid))
                {
                    return;
                }

                // Throws ArgumentException if no process has this id; the exception leaves the
                // method and nothing is added.
                var process = Process.GetProcessById(pid);
                // Exited is raised only when this is set, so without it a dead client would stay
                // registered until a request to it failed.
                process.EnableRaisingEvents = true;
                process.Exited += OnProcessExit;
                ClientInstance clientInstance = new ClientInstance()
                {
                    process = process,
                    endPoint = endPoint,
                    rpcClientEx = new RpcClientEx(endPoint)
                };
                ConnectedClients.Add(clientInstance);
                // Not awaited, so the caller and the lock are not held up by the scan, and any
                // exception it throws is not observed here.
                Task.Run(() =>
                {
                    ObjectManager.GetNetworkScannerInstance().Scan(null, null);
                });
                LogUtil.Logger.Info($"AddConnectedClient processId:{pid}");
            }
        }

        /// <summary>
        /// An unknown pid leaves the list unchanged; the Exited subscription made at registration
        /// stays attached.
        /// </summary>
        public static void RemoveConnectedClient(int pid)
        {
            lock (Locker)
            {
                try
                {
                    if (!ConnectedClients.Any(o => o.process.Id == pid))
                    {
                        return;
                    }

                    var client = ConnectedClients.First(o => o.process.Id == pid);

                    ConnectedClients.Remove(client);
                }
                catch (Exception)
                {

                }
            }
        }

        public static bool AllClientsExited()
        {
            lock (Locker)
            {
                // Also true before any client has ever registered.
                return ConnectedClients.Count == 0;
            }
        }

        /// <summary>
        /// Only checks whether some tracked client runs in the given session; the launch itself
        /// does not take sessionId, so the target session is decided by Win32Helper.
        /// </summary>
        public static void LaunchCalenderService(int sessionId)
        {
            lock (Locker)
            {
                if (!ConnectedClients.Any(o => o.process.SessionId == sessionId))
                {
                    // Starts CalenderService.exe from the folder this assembly was loaded from,
                    // with an empty argument string.
                    Win32Helper.LaunchUserProcess(Path.Combine(Path.GetDirectoryName(typeof(ClientHelper).Assembly.Location), "CalenderService.exe"), string.Empty);
                }
            }
        }

        /// <summary>
        /// only active console session can be controlled.
        /// </summary>
        public static string SendRequest(string request)
        {
            var response = string.Empty;
            // The session id is cast to int before comparing with Process.SessionId.
            var sessionId = Win32Helper.WTSGetActiveConsoleSessionId();
            ClientInstance client = null;

            try
            {
                // The client is picked under Locker, and the request made outside it. Only the
                // first client in the active console session is used; others in that session are
                // never contacted.
                lock (Locker)
                {
                    if (ConnectedClients.Where(o => o.process.SessionId == (int)sessionId).Count() > 0)
                    {
                        client = ConnectedClients.First(o => o.process.SessionId == (int)sessionId);
                    }
                }
                // With no client in the session, the empty string from above is returned.
                if (client != null)
                {
                    response = client.rpcClientEx.MakeRequest(request);
                }
            }
            catch (Exception ex)
            {
                // Any failure of the call drops the client, so the next request picks another
                // client in that session, if one exists.
                if (client != null)
                {
                    lock (Locker)
                    {
                        ConnectedClients.Remove(client);
                    }
                }
                LogUtil.Logger.Info($"SendRequest Has An Exception: {ex.Message}， Remove Client {client?.process.Id}");
            }

            return response;
        }

        public static async Task<Response> SendRequestAsync(string request)
        {
            // Stays null when no client is in the session, or when the call or deserialization
            // throws.
            Response response = null;
            var sessionId = Win32Helper.WTSGetActiveConsoleSessionId();
            ClientInstance client = null;

            try
            {
                // As in SendRequest, the client is picked under Locker and awaited outside it.
                lock (Locker)
                {
                    if (ConnectedClients.Where(o => o.process.SessionId == (int)sessionId).Count() > 0)
                    {
                        client = ConnectedClients.First(o => o.process.SessionId == (int)sessionId);
                    }
                }
                if (client != null)
                {
                    var responseStr = await client.rpcClientEx.MakeRequestAsync(request);
                    response = JsonConvert.DeserializeObject<Response>(responseStr);
                    // A reply carrying error code 1722 is handled like a failed call and removes
                    // the client; response already holds that reply, so the caller still receives
                    // it, with ErrorCode 1722.
                    if (response != null && response.ErrorCode == 1722)
                    {
                        throw new Exception("RPC 服务器 不可用");
                    }
                }
            }
            catch (Exception ex)
            {
                if (client != null)
                {
                    lock (Locker)
                    {
                        ConnectedClients.Remove(client);
                    }
                }
                LogUtil.Logger.Info($"SendRequest Has An Exception: {ex.Message}， Remove Client {client?.process.Id}");
            }

            return response;
        }

        /// <summary>
        /// Runs on the thread that raises Exited; sender is the exited Process.
        /// </summary>
        private static void OnProcessExit(object sender, object e)
        {
            lock (Locker)
            {
                try
                {
                    foreach (var v in ConnectedClients)
                    {
                        // Logs, for each entry, whether it is the process that exited.
                        LogUtil.Logger.Info($"{v.process == (Process)sender} ");
                    }

                    // The gate matches any entry in the exited process's session, but First
                    // matches by id; if no entry has that id, First throws
                    // InvalidOperationException, which the catch below logs.
                    if (ConnectedClients.Where(o => o.process.SessionId == ((Process)sender).SessionId).Count() > 0)
                    {
                        var client = ConnectedClients.First(v => v.process.Id == ((Process)sender).Id);
                        if (client != null)
                            ConnectedClients.Remove(client);
                        LogUtil.Logger.Info(
                            $"{((Process)sender).Id} exits,connected count:{ConnectedClients.Count}");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("OnProcessExit Has An Exception :" + ex.Message);
                }
            }
        }
    }
}
