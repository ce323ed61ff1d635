// Stand-in for the vendor's system utilities (Evritra.VantageService.Utilities: process, service and
// folder helpers; Evritra.Vantage.Utilities.CVHelper: the caller trust check). Processes are read from
// /proc; Windows service control does not exist here, so the service's registry entry stands for it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.Vantage.Utilities.CVHelper;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities
{
    public static class ProcInfo
    {
        public static int ParentPid(int pid) => int.Parse(Stat(pid)[1]);

        public static bool IsZombie(int pid)
        {
            try
            {
                return Stat(pid)[0] == "Z";
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// The fields of /proc/PID/stat after the program's name: state, parent id, ...
        /// </summary>
        private static string[] Stat(int pid)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        }

        /// <summary>
        /// The program a process runs: when its executable is mono, the assembly mono runs (mono's first
        /// argument that is not an option), else the executable itself.
        /// </summary>
        public static string MainAssembly(int pid)
        {
            try
            {
                var executable = Executable(pid.ToString());
                var program = executable != Executable("self") ? executable
                    : File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                return string.IsNullOrEmpty(program) ? null : Path.Combine($"/proc/{pid}/cwd", program);
            }
            catch (IOException)
            {
                return null;
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);

        private static string Executable(string pid)
        {
            var buffer = new byte[4096];
            var length = readlink($"/proc/{pid}/exe", buffer, buffer.Length);
            return length < 0 ? throw new IOException($"No executable for process {pid}.") : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }

    public static class VantageConfigUtil
    {
        public static string ServiceConfigRoot =>
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CALTETIX\Vantage";
    }

    public static class VantageInstallProcessHelper
    {
        /// <summary>
        /// Kills every other process whose program is one of the product's (Evritra.Vantage*), sparing
        /// this process and its ancestors.
        /// </summary>
        public static void TryKillAllVantageProcesses()
        {
            var spared = Ancestors().ToList();
            foreach (var process in Process.GetProcesses().Where(p => !spared.Contains(p.Id)))
            {
                try
                {
                    var program = Path.GetFileName(ProcInfo.MainAssembly(process.Id) ?? string.Empty);
                    if (program.StartsWith("Evritra.Vantage", StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                    // Gone already, or not ours to kill.
                }
            }
        }

        /// <summary>
        /// The nearest ancestor that is the trusted service, or null.
        /// </summary>
        public static AncestorProcess GetAncestorSvcProc()
        {
            var pid = Ancestors().Skip(1).FirstOrDefault(p => ((uint)p).IsTrusted());
            return pid == 0 ? null : new AncestorProcess(pid);
        }

        private static System.Collections.Generic.IEnumerable<int> Ancestors()
        {
            for (var pid = Process.GetCurrentProcess().Id; pid > 1; pid = ProcInfo.ParentPid(pid))
            {
                yield return pid;
            }
        }
    }

    /// <summary>
    /// A process that is not this one's child: Mono can wait only on its children, so this polls.
    /// </summary>
    public sealed class AncestorProcess : IDisposable
    {
        private readonly int _id;

        public AncestorProcess(int id)
        {
            _id = id;
        }

        public void WaitForExit()
        {
            while (File.Exists($"/proc/{_id}/stat") && !ProcInfo.IsZombie(_id))
            {
                System.Threading.Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
        }
    }

    public static class ServiceUtil
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public static void RegisterService(string servicePath, string serviceName)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + serviceName))
            {
                key.SetValue("ImagePath", $"\"{servicePath}\"");
            }
        }

        /// <summary>
        /// No service runs under a service manager here: there is nothing to stop.
        /// </summary>
        public static void StopService(string serviceName)
        {
        }

        public static void UnRegisterService(string servicePath, string serviceName)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + serviceName, false);
        }
    }

    public static class ProcessUtil
    {
        public class ProcessLauncher : IDisposable
        {
            /// <summary>
            /// Starts the program in this session; a .NET program is run through mono.
            /// </summary>
            public Process LaunchUserProcess(string path, string arguments, string workingDirectory, bool hidden, bool wait)
            {
                // mono itself takes the platform's separators only.
                var file = path.Replace('\\', Path.DirectorySeparatorChar);
                var info = new ProcessStartInfo("mono", $"\"{file}\" {arguments}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = hidden,
                    WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(file),
                };
                var process = Process.Start(info);
                if (wait)
                {
                    process.WaitForExit();
                }

                return process;
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        public static bool CreateFolder(string path)
        {
            try
            {
                return Directory.CreateDirectory(path).Exists;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This process runs as the folder's owner already (root).
        /// </summary>
        public static bool TakeOwnership(string path) => Directory.Exists(path);
    }
}

namespace Evritra.Vantage.Utilities.CVHelper
{
    using Evritra.VantageService.Utilities;

    /// <summary>
    /// Trusted is the service stand-in alone: a process whose program is the assembly VantageService
    /// signed with the same key as this library.
    /// </summary>
    public static class CvHelper
    {
        /// <summary>
        /// This stand-in grants no bypass.
        /// </summary>
        public static bool ShouldBypassCv() => false;

        public static void SetBypassCv(bool bypass)
        {
        }

        public static bool IsTrusted(this uint pid)
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(ProcInfo.MainAssembly((int)pid));
                var token = name.GetPublicKeyToken();
                return name.Name == "VantageService" && token != null && token.Length > 0 &&
                       token.SequenceEqual(typeof(CvHelper).Assembly.GetName().GetPublicKeyToken());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    using Evritra.VantageService.Utilities;

    public static class ProcessValidation
    {
        public static bool IsParentProcessTrusted(this Process process) =>
            ((uint)ProcInfo.ParentPid(process.Id)).IsTrusted();
    }
}
