/*
 * Sends one command to a local named pipe server and waits for its acknowledgement. Each request
 * is a single JSON line with the command and a fresh GUID id. The reply is read as one JSON line
 * of the same shape. Success needs status "Success" and an echoed command that matches the one
 * sent. A failed connection, a timeout or a malformed reply gives false instead of an exception.
 */
using Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace PowerPredictLib.NPU
{
    /// <summary>
    /// Payload inside a pipe message; Status is empty on requests and is read back from the reply.
    /// </summary>
    internal class Data
    {
        public string Status;
        public string Id;
    }

    internal class MessageData
    {
        public string Command { get; set; }
        public Data Data { get; set; }
    }

    public class NamePipe
    {

        private readonly string pipe_name = "npu_pipe";
        public static NamePipe Instance { get; set; } = new NamePipe();

        public NamePipe()
        {

        }


        /// <summary>
        /// Returns true only when a reply arrives within five minutes, reports "Success" and names
        /// the same command. The reply's id is logged but never compared with the id that was sent.
        /// </summary>
        public async Task<bool> SendMessage(string command)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Warning, "SendMessage Begin.");
            try
            {
                using (NamedPipeClientStream pipeClient =
                new NamedPipeClientStream(".", pipe_name, PipeDirection.InOut))
                {
                    // Waits up to 2000 ms for the server; on timeout the call throws, the catch
                    // logs it, and the method returns false.
                    await pipeClient.ConnectAsync(2000);
                    StreamReader reader = new StreamReader(pipeClient, Encoding.UTF8);
                    StreamWriter writer = new StreamWriter(pipeClient, Encoding.UTF8);
                    // AutoFlush pushes each line onto the pipe at once, so the request reaches the
                    // server before the read begins.
                    writer.AutoFlush = true;

                    Guid guid = Guid.NewGuid();
                    string id = guid.ToString();
                    MessageData requestMessage = new MessageData
                    {
                        Command = command,
                        Data = new Data
                        {
                            Status = "",
                            Id = id
                        }
                    };

                    Logging.Logger.Log(Logging.Logger.LogSeverity.Warning, $"command {command} send, id: {id}");

                    string json = JsonConvert.SerializeObject(requestMessage);
                    await writer.WriteLineAsync(json);
                    var res = reader.ReadLineAsync();
                    // Wait blocks the calling thread instead of awaiting. If no line arrives
                    // within five minutes, the code falls through to return false.
                    bool isCompleted = res.Wait((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                    if (isCompleted)
                    {
                        // A closed pipe gives a null line, and a reply without Data makes the next
                        // line throw; both are caught and end in false.
                        MessageData msg = JsonConvert.DeserializeObject<MessageData>(res.Result);
                        if ("Success".Equals(msg.Data.Status) && command.Equals(msg.Command))
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"command success, id: {msg.Data.Id}");
                            return true;
                        }
                        else
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Warning, $"command fail, id: {msg.Data.Id}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, ex.Message ?? "");
            }
            return false;
        }
    }
}
