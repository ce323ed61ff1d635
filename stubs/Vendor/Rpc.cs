// Stand-in for the vendor's RPC library (Evritra.Vantage.RpcServer, RpcClient, RpcCommon): requests and
// replies travel between processes of this machine over a Unix socket named after the endpoint, and
// the server learns the caller's process id from the socket (SO_PEERCRED).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evritra.Vantage.RpcCommon;

namespace Evritra.Vantage.RpcCommon
{
    public enum RpcCallbackResult
    {
        Success,
        Completed,
    }
}

namespace Evritra.Vantage
{
    public class RpcServer
    {
        public delegate bool RequestHandler(string request, out string response, uint clientPid);

        private readonly string _path;
        private Socket _listener;

        public RpcServer(string endpoint)
        {
            _path = Channel.PathOf(endpoint);
        }

        /// <summary>
        /// False when another server already listens on the endpoint.
        /// </summary>
        public bool Start(RequestHandler handler)
        {
            if (File.Exists(_path))
            {
                try
                {
                    using (Channel.Connect(_path))
                    {
                        return false;
                    }
                }
                catch (SocketException)
                {
                    File.Delete(_path);
                }
            }

            _listener = Channel.NewSocket();
            _listener.Bind(new Channel.UnixEndPoint(_path));
            _listener.Listen(16);
            var listener = _listener;
            new Thread(() => Accept(listener, handler)) { IsBackground = true }.Start();
            return true;
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
            File.Delete(_path);
        }

        private static void Accept(Socket listener, RequestHandler handler)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }

                // Foreground, so a reply being written is not cut off when the server's process ends.
                new Thread(() => Serve(client, handler)).Start();
            }
        }

        private static void Serve(Socket client, RequestHandler handler)
        {
            using (client)
            {
                try
                {
                    var request = Channel.Read(client);
                    handler(request, out var response, Channel.PeerPid(client));
                    Channel.Write(client, response ?? string.Empty);
                }
                catch (Exception)
                {
                    // The caller went away; nothing to answer.
                }
            }
        }
    }

    public class RpcClient
    {
        public delegate RpcCallbackResult ProgressCallBack(string data);

        public delegate RpcCallbackResult HeartBeatCallBack();

        private readonly string _path;

        public RpcClient(string endpoint)
        {
            _path = Channel.PathOf(endpoint);
        }

        /// <summary>
        /// Throws when no server listens on the endpoint.
        /// </summary>
        public string MakeRequest(string request, ProgressCallBack progress, HeartBeatCallBack heartBeat)
        {
            using (var socket = Channel.Connect(_path))
            {
                Channel.Write(socket, request);
                return Channel.Read(socket);
            }
        }
    }

    internal static class Channel
    {
        public static string PathOf(string endpoint) => Path.Combine(Path.GetTempPath(), "rpc-" + endpoint + ".sock");

        public static Socket NewSocket() => new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public static Socket Connect(string path)
        {
            var socket = NewSocket();
            try
            {
                socket.Connect(new UnixEndPoint(path));
                return socket;
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        public static void Write(Socket socket, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            socket.Send(BitConverter.GetBytes(data.Length));
            socket.Send(data);
        }

        public static string Read(Socket socket)
        {
            var length = BitConverter.ToInt32(ReadExactly(socket, 4), 0);
            return Encoding.UTF8.GetString(ReadExactly(socket, length));
        }

        private static byte[] ReadExactly(Socket socket, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0)
                {
                    throw new IOException("The connection closed.");
                }

                read += n;
            }

            return buffer;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(IntPtr socket, int level, int name, byte[] value, ref int length);

        /// <summary>
        /// The peer's process id, from SO_PEERCRED (struct ucred: pid, uid, gid).
        /// </summary>
        public static uint PeerPid(Socket socket)
        {
            const int SolSocket = 1, SoPeerCred = 17;
            var cred = new byte[12];
            var length = cred.Length;
            return getsockopt(socket.Handle, SolSocket, SoPeerCred, cred, ref length) == 0 ? BitConverter.ToUInt32(cred, 0) : 0;
        }

        public class UnixEndPoint : EndPoint
        {
            private readonly string _path;

            public UnixEndPoint(string path)
            {
                _path = path;
            }

            public override AddressFamily AddressFamily => AddressFamily.Unix;

            public override SocketAddress Serialize()
            {
                var path = Encoding.UTF8.GetBytes(_path);
                var address = new SocketAddress(AddressFamily.Unix, 2 + path.Length + 1);
                for (var i = 0; i < path.Length; i++)
                {
                    address[2 + i] = path[i];
                }

                return address;
            }

            public override EndPoint Create(SocketAddress address) => this;
        }
    }
}
