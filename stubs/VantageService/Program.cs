// Stand-in for the vendor's background service: it does the host's part for the parts of this build
// and no more.
//   VantageService.exe installer COMMAND [/TempFolder=DIR] [/InstallFolder=DIR] [/InstParam=TEXT]
// launches the installer helper (from a copy of this folder, as the helper may delete its own folder)
// with that command line, then sends each line of standard input to it as a command of contract
// VantageServiceInstall and prints the reply. When its input ends, it exits (the service exits) as
// soon as the helper answers or has exited.
//   VantageService.exe scan
// creates the start-menu scanner and scans; it runs until its input ends.
//   VantageService.exe serve
// serves the service endpoint that the consent dialog calls (contract UwpDirect, command
// SetRegistryValue: writes the registry value its payload names) until its standard input ends.
//   VantageService.exe addin
// deploys the DataProvider beside the DataCollection add-in's data folder, starts the add-in and prints
// each report it hands over; each line of standard input (CONTRACT COMMAND [DATA]) is sent to the
// add-in's endpoint and the reply printed. When the input ends, it stops the add-in and the processes
// it launched.
//   VantageService.exe hardwarescan METHOD [PAYLOAD-JSON]
// calls METHOD of the hardware-scan plug-in through IBaseContract with the payload, and each line
// of standard input (METHOD [PAYLOAD-JSON]) alongside it, printing each progress message and the result
// (or METHOD failed: MESSAGE, exit code 2).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Evritra.Vantage.HardwareScanLegacy.Modules;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.LogUtil.Writers;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VantageService
{
    internal static class Program
    {
        private const string InstallerHelperEndpoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";
        private const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "installer":
                    return RunInstallerHelper(args.Skip(1).ToArray());
                case "scan":
                    // The scanner keeps rescanning hourly while the service runs.
                    new global::StartMenuScanner.Entry.StartMenuScanner().Scan();
                    Console.WriteLine("Start menu scanned");
                    while (Console.ReadLine() != null)
                    {
                    }

                    return 0;
                case "serve":
                    return Serve();
                case "addin":
                    return RunAddin();
                case "hardwarescan" when args.Length > 1:
                    return RunHardwareScan(args[1], args.Length > 2 ? args[2] : string.Empty);
            }

            Console.Error.WriteLine("usage: VantageService.exe installer COMMAND [/TempFolder=DIR] [/InstallFolder=DIR] [/InstParam=TEXT]");
            Console.Error.WriteLine("       VantageService.exe scan");
            Console.Error.WriteLine("       VantageService.exe serve");
            Console.Error.WriteLine("       VantageService.exe addin");
            Console.Error.WriteLine("       VantageService.exe hardwarescan METHOD [PAYLOAD-JSON]");
            return 2;
        }

        private static int RunAddin()
        {
            // The add-in launches DataProvider.exe from its deploy folder, as installed.
            var deployFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALTETIX", "Power", "DataCollection");
            Directory.CreateDirectory(deployFolder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !Path.GetFileName(f).StartsWith("VantageService")))
            {
                File.Copy(file, Path.Combine(deployFolder, Path.GetFileName(file)), true);
            }

            DataCollection.Addin.Instance.Start(report => Console.WriteLine("Report: " + report));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 3);
                if (words.Length > 1)
                {
                    var message = JsonConvert.SerializeObject(new { type = words[0], function = words[1], data = words.Length > 2 ? words[2] : string.Empty });
                    Console.WriteLine("Reply: " + new RpcClient("1B730CEB-F3EB-4A63-86F5-17FF8841F572").MakeRequest(message, null, null));
                }
            }

            DataCollection.Addin.Instance.Stop();
            foreach (var child in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(IsChild))
            {
                Process.GetProcessById(int.Parse(child)).Kill();
            }

            return 0;
        }

        private static bool IsChild(string pid)
        {
            try
            {
                return Evritra.VantageService.Utilities.ProcInfo.ParentPid(int.Parse(pid)) == Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int _inputCalls;

        private static int RunHardwareScan(string method, string payload)
        {
            Logger.Setup(new FileWriter("VantageService"));
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Trim().Split(new[] { ' ' }, 2);
                    if (words[0].Length > 0)
                    {
                        Interlocked.Increment(ref _inputCalls);
                        CallHardwareScan(words[0], words.Length > 1 ? words[1] : string.Empty);
                        Interlocked.Decrement(ref _inputCalls);
                    }
                }
            }) { IsBackground = true }.Start();

            var succeeded = CallHardwareScan(method, payload);
            // A call from the input (a cancel) may still be printing its result.
            while (Volatile.Read(ref _inputCalls) > 0)
            {
                Thread.Sleep(50);
            }

            // Mono's shutdown can wait long on the plug-in's pool threads: exit once done.
            Environment.Exit(succeeded ? 0 : 2);
            return 0;
        }

        private static bool CallHardwareScan(string method, string payload)
        {
            try
            {
                return CallHardwareScanMethod(method, payload);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{method} failed: {ex.GetBaseException().Message}");
                return false;
            }
        }

        private static bool CallHardwareScanMethod(string method, string payload)
        {
            IBaseContract contract = BaseContract.Instance;
            Action<Response> progress = response => Console.WriteLine("Progress: " + response.Payload);
            Tuple<int, string> result;
            switch (method)
            {
                case "GetContractVersion": result = Tuple.Create(0, contract.GetContractVersion()); break;
                case "GetStatus": result = Tuple.Create(0, contract.GetStatus(payload).Result); break;
                case "GetPreScanInformation": result = Tuple.Create(0, contract.GetPreScanInformation(payload).Result); break;
                case "GetItemsToScan": result = contract.GetItemsToScan(payload); break;
                case "DoScan": result = Tuple.Create(0, contract.DoScan(payload, progress, new CLIConfig()).Result); break;
                case "CancelScan": result = Tuple.Create(0, contract.CancelScan(payload).Result); break;
                case "GetDevicesRecoverBadSectors": result = contract.GetDevicesRecoverBadSectors(); break;
                case "DoRecoverBadSectors": result = Tuple.Create(0, contract.DoRecoverBadSectors(payload, progress).Result); break;
                case "GetPreviousResults": result = Tuple.Create(0, contract.GetPreviousResults().Result); break;
                case "GetScanLog": result = Tuple.Create(0, contract.GetScanLog(new ScanLogConfig()).Result); break;
                default:
                    Console.Error.WriteLine("unknown method " + method);
                    return false;
            }

            Console.WriteLine($"{method} result {result.Item1}: {result.Item2}");
            return true;
        }

        private static int Serve()
        {
            var server = new RpcServer(ServiceEndpoint);
            if (!server.Start(HandleServiceRequest))
            {
                Console.Error.WriteLine($"Endpoint {ServiceEndpoint} is served already");
                return 1;
            }

            Console.WriteLine($"Serving {ServiceEndpoint}");
            while (Console.ReadLine() != null)
            {
            }

            server.Stop();
            return 0;
        }

        private static bool HandleServiceRequest(string request, out string response, uint clientPid)
        {
            var reply = new Response();
            try
            {
                var call = JsonConvert.DeserializeObject<Request>(request);
                if (call.Contract != "UwpDirect" || call.Command != "SetRegistryValue")
                {
                    throw new NotSupportedException($"{call.Contract}/{call.Command}");
                }

                // Flushed at once, so the value is there for any process by the time the caller has the reply.
                var model = JObject.Parse(call.Payload);
                var path = (string)model["Path"];
                var hive = path.Substring(0, path.IndexOf('\\'));
                using (var key = (hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(path.Substring(hive.Length + 1)))
                {
                    key.SetValue((string)model["key"], ((JValue)model["value"]).Value, model["registryValueKind"].ToObject<RegistryValueKind>());
                    key.Flush();
                }

                Console.WriteLine($"SetRegistryValue {path} {model["key"]} = {model["value"]}");
            }
            catch (Exception ex)
            {
                reply.ErrorCode = 1;
                reply.ErrorDesc = ex.Message;
                Console.WriteLine("Refused: " + ex.Message);
            }

            response = reply.ToJson();
            return true;
        }

        private static int RunInstallerHelper(string[] helperArgs)
        {
            var folder = Path.Combine(Path.GetTempPath(), "InstallerHelper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // One helper at a time: an earlier one may still be serving the endpoint.
            while (Answers())
            {
                Thread.Sleep(100);
            }

            var helper = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(folder, "Evritra.VantageService.InstallerHelper.exe")}\" " +
                string.Join(" ", helperArgs.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            });
            Console.WriteLine($"InstallerHelper started, pid {helper.Id}");

            var done = new ManualResetEvent(false);
            helper.EnableRaisingEvents = true;
            helper.Exited += (s, e) => done.Set();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        Console.WriteLine("Reply: " + Send(line.Trim()));
                    }
                }

                // The service exits, but not before the helper has passed its start.
                while (!helper.HasExited && !Answers())
                {
                    Thread.Sleep(100);
                }

                done.Set();
            }) { IsBackground = true }.Start();

            done.WaitOne();
            if (helper.HasExited)
            {
                Console.WriteLine($"InstallerHelper exited, code {helper.ExitCode}");
            }

            return 0;
        }

        private static bool Answers()
        {
            try
            {
                Send("GetStatus", 0);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the helper's RPC server to listen.
        /// </summary>
        private static string Send(string command, int attempts = 100)
        {
            var request = JsonConvert.SerializeObject(new Request { Contract = "VantageServiceInstall", Command = command, Payload = string.Empty });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new RpcClient(InstallerHelperEndpoint).MakeRequest(request, null, null);
                }
                catch (SocketException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
