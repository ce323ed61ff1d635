// Stand-in for the NPU prediction server, a program outside this build that serves the named pipe
// npu_pipe (PowerPredictLib.NPU.NamePipe is its client): each connection carries one JSON line
// {"Command": C, "Data": {"Status": "", "Id": I}} and gets back {"Command": C, "Data": {"Status": S,
// "Id": I}}. There is no NPU here: "heartbeat" and "updateweight" succeed (the model file is left as
// it is), any other command fails. Each command is printed. It serves until its input ends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace NpuServer
{
    public static class Program
    {
        public static void Main()
        {
            new Thread(Serve) { IsBackground = true }.Start();
            Console.In.ReadToEnd();
        }

        /// <summary>
        /// The next connection is awaited while the last one is answered, so the pipe never goes
        /// missing between two commands.
        /// </summary>
        private static void Serve()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream("npu_pipe", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Answer(pipe)) { IsBackground = true }.Start();
            }
        }

        private static void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var reader = new StreamReader(pipe, Encoding.UTF8);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    var message = JObject.Parse(reader.ReadLine());
                    var command = (string)message["Command"];
                    var status = command == "heartbeat" || command == "updateweight" ? "Success" : "Fail";
                    message["Data"]["Status"] = status;
                    writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
                    Console.WriteLine($"{command}: {status}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
            }
        }
    }
}
