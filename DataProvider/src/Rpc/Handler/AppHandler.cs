/*
 * Answers the app contract's RPC commands with information about running processes and the
 * foreground window. HandleCommand dispatches on the command string to a process listing grouped
 * by name, the foreground process name, a deduplicated name list that marks windowless processes,
 * or the names playing audio from AudioFlagHelper. Whether a process counts as an app depends on
 * it having a main window or being named in a whitelist read from the registry and cached in a
 * static list. The foreground lookup uses user32 calls and follows ApplicationFrameHost windows to
 * the hosted UWP process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using PowerPredictLib.Processes;

namespace DataCollection.Rpc.Handler
{
    public class AppHandler
    {
        public const string Contract = "app";
        /// <summary>
        /// Holds the last reported foreground name so a change is logged once instead of on every
        /// request.
        /// </summary>
        static string _last_top_app_name = string.Empty;
        /// <summary>
        /// Filled lazily by GetServiceToAppList and shared by every caller for the life of the
        /// process.
        /// </summary>
        static List<string> service_white_list = new List<string>();

        /// <summary>
        /// The response starts as success with an empty payload and is never switched to an error
        /// code: an unknown command or a thrown exception both return Succeeded with whatever
        /// payload was set before the failure.
        /// </summary>
        public static Response HandleCommand(string command, string payload)
        {
            var resp = new Response
            {
                ErrorCode = (uint)ErrorCodes.Succeeded,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.MqttOnly
            };
            try
            {
                switch (command)
                {
                    case "get_apps":
                        // GetAllApps already returns a JSON string, so data ends up as a string
                        // holding JSON, encoded twice.
                        var msg = new
                        {
                            data = GetAllApps()
                        };
                        resp.Payload = JsonConvert.SerializeObject(msg);
                        break;
                    case "get_top_app":
                        // Sent as the bare process name, not JSON; empty when there is no
                        // foreground window or its process cannot be resolved.
                        resp.Payload = GetActiveWindowProcessName();
                        break;
                    case "get_application_info":
                    {
                        resp.Payload = JsonConvert.SerializeObject(GetApplicationInfo());
                        break;
                    }
                    case "get_Audio_process_name":
                    {
                        resp.Payload = JsonConvert.SerializeObject(Rpc.Helper.AudioFlagHelper.Instance.GetAudioProcesses());
                        break;
                    }
                    default:
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Warn,
                            "HandleCommand unkown command:" + command);
                        break;
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "HandleCommand has exception: " + exc.Message);
            }

            return resp;
        }

        /// <summary>
        /// Returns an empty string, not an empty JSON array, when listing processes fails.
        /// </summary>
        public static string GetAllApps()
        {
            string result = string.Empty;
            try
            {
                result = JsonConvert.SerializeObject(ConvertToAllApp(Process.GetProcesses().ToList()));
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                    "AppHandler GetApps has an exception :" + exc.Message);
            }
            return result;
        }

        /// <summary>
        /// Groups processes by name and app flag, so one name can yield two entries when some of
        /// its processes have windows and others don't. Each entry sums peak working sets in MiB
        /// and collects process ids; a process that throws while being read, such as one that has
        /// exited, is logged and left out.
        /// </summary>
        private static List<AllApp> ConvertToAllApp(List<System.Diagnostics.Process> processes)
        {
            var allApps = new List<AllApp>();
            for (int i = 0; i < processes.Count; i++)
            {
                try
                {
                    var serviceProcess = GetServiceToAppList();
                    bool is_app = processes[i].MainWindowHandle != IntPtr.Zero;
                    var processName = processes[i].ProcessName;
                    // Whitelisted names count as apps even without a main window.
                    if (serviceProcess.Contains(processName))
                    {
                        is_app = true;
                    }
                    var sameApps = allApps.Where(src => src.app_name == processName && src.is_app == is_app);
                    if (sameApps.Count() > 0)
                    {
                        var sameApp = allApps.Where(src => src.app_name == processName && src.is_app == is_app).First();
                        // Bytes to MiB rounded to six places, e.g. 52428800 bytes gives 50.0; this
                        // is the peak working set, not the current one.
                        var processWorkingMemory = Math.Round(processes[i].PeakWorkingSet64 / 1048576.0, 6);
                        sameApp.memory_working += processWorkingMemory;
                        sameApp.ids.Add(processes[i].Id);
                    }
                    else
                    {
                        var processWorkingMemory = Math.Round(processes[i].PeakWorkingSet64 / 1048576.0, 6);
                        AllApp allApp = new AllApp()
                        {
                            app_name = processes[i].ProcessName,
                            memory_working = processWorkingMemory,
                            is_app = is_app
                        };
                        allApp.ids.Add(processes[i].Id);
                        allApps.Add(allApp);
                    }
                }
                catch (System.Exception exc)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                        "AppHandler ConvertToAllApp has an exception :" + exc.Message);
                }
            }
            return allApps;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public extern static IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public extern static int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);


        /// <summary>
        /// Returns an empty string when no CoreWindow child exists or any step throws; failures
        /// here are not logged.
        /// </summary>
        public static string GetUwpProcessName(IntPtr mainHandle)
        {
            string result = string.Empty;
            try
            {
                //find uwp process window
                IntPtr handle_window = FindWindowEx(mainHandle, IntPtr.Zero, "Windows.UI.Core.CoreWindow", null);
                // Without a core window (an app starting or suspended) there is no app to name.
                if (handle_window == IntPtr.Zero)
                {
                    return result;
                }
                uint uwp_id;
                //get uwp window ID
                GetWindowThreadProcessId(handle_window, out uwp_id);
                //get uwp window process
                var process = System.Diagnostics.Process.GetProcessById((int)uwp_id);
                result = process.ProcessName;
            }
            catch (System.Exception exc)
            {
            }
            return result;
        }

        public static string GetActiveWindowProcessName()
        {
            string result = string.Empty;
            try
            {
                IntPtr handle = GetForegroundWindow();
                if (handle != IntPtr.Zero)
                {
                    uint processId;
                    GetWindowThreadProcessId(handle, out processId);
                    var process = System.Diagnostics.Process.GetProcessById((int)processId);
                    // Mono keeps no window handles (MainWindowHandle is always zero there).
                    if (process.MainWindowHandle == IntPtr.Zero && Type.GetType("Mono.Runtime") == null)
                    {
                        // Returns empty without touching _last_top_app_name, so the next named app
                        // is still compared against the app reported before this one.
                        return result;
                    }
                    // UWP apps are drawn inside ApplicationFrameHost windows, so the hosted app's
                    // name is read from its CoreWindow child instead.
                    if (process.ProcessName == "ApplicationFrameHost")
                    {
                        result = GetUwpProcessName(process.MainWindowHandle);
                    }
                    else
                    {
                        result = process.ProcessName;
                    }
                    // Only a change of name is logged: explorer then explorer logs once, explorer
                    // then notepad logs again.
                    if (result != _last_top_app_name)
                    {
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                            "AppHandler GetActiveWindowProcessName top_app_name :" + result + ", last_top_app_name: " +
                            _last_top_app_name);
                        _last_top_app_name = result;
                    }
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "AppHandler GetActiveWindowProcessName has an exception :" + exc.Message);
            }
            return result;
        }


        /// <summary>
        /// Each name appears once; windowless processes outside the whitelist get the service
        /// suffix, so two windowless svchost processes give a single suffixed svchost entry, while
        /// a windowed process sharing a name with a windowless one yields both the plain and the
        /// suffixed form.
        /// </summary>
        public static List<string> GetApplicationInfo()
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info,
                    "AppHandler GetApplicationInfo start" );
            List<string> applicationInfos = new List<string>();
            try
            {
                var serviceProcess = GetServiceToAppList();
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    var proccessName = process.ProcessName;
                    if (process.MainWindowHandle == IntPtr.Zero && !serviceProcess.Contains(process.ProcessName))
                    {
                        proccessName = process.ProcessName + "$CALTETIX_SERVICE$";
                    }
                    if (!applicationInfos.Contains(proccessName))
                    {
                        applicationInfos.Add(proccessName);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error,
                    "AppHandler GetApplicationInfo has an exception :" + exc.Message);
            }
            return applicationInfos;
        }

        /// <summary>
        /// Reads the comma-separated service_white_list value once; entries are not trimmed, so "a,
        /// b" yields "a" and " b". If the key or value is missing or empty, the list stays empty
        /// and the registry is read again on the next call. A registry exception here reaches the
        /// caller.
        /// </summary>
        public static List<string> GetServiceToAppList()
        {
            if (service_white_list.Count == 0)
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\DataCollection\\Coefficient"))
                {
                    if (key != null)
                    {
                        var ws = key.GetValue("service_white_list", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(ws))
                        {
                            service_white_list.AddRange(ws.Split(',').ToList());
                        }
                    }
                }
            }
            return service_white_list;
        }
    }
}
