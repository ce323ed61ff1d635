/*
 * Runs the command-line diagnostics tool through one shared instance. Each public Run method
 * builds a verb and its arguments (list, run, rbs-list, rbs-recover) and passes them to Run. Run
 * starts the tool with redirected output, hands every output line to the caller's responder and
 * returns the exit code. The process of the current run is held in _process, which IsDiagRunning,
 * the stop methods and WaitDiagFinish all read, so they act on whatever run is in progress.
 * Stopping sets _stopped before signalling, and Run checks that flag and both tokens after exit to
 * turn an interrupted run into OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.HardwareScanLegacy.LSCWrapper
{
    public enum DiagnosticType
    {
        None,
        Scan,
        RecoverBadSector,
    }

    /// <summary>
    /// One test to run. RunAllDiagnostics writes it as ModuleName,Resource,DiagnosticId,ShortName,
    /// one space-separated token per test.
    /// </summary>
    public class Arguments
    {
        public string ModuleName { get; set; }

        public string Resource { get; set; }

        public string DiagnosticId { get; set; }

        public string ShortName { get; set; }
    }

    /// <summary>
    /// The diagnostics tool's exit codes.
    /// </summary>
    public static class ResponseHelper
    {
        private static readonly Dictionary<int, string> Descriptions = new Dictionary<int, string>
        {
            { 0, "Success" },
            { 1, "The diagnostics tool was cancelled" },
            { 2, "The diagnostics tool was given invalid arguments" },
            { 3, "The diagnostics tool did not find the device" },
        };

        /// <summary>
        /// Codes outside the table get a generic text, e.g. 5 gives "The diagnostics tool failed
        /// with code 5".
        /// </summary>
        public static string GetDescription(int code) =>
            Descriptions.TryGetValue(code, out var description) ? description : "The diagnostics tool failed with code " + code;
    }

    /// <summary>
    /// Runs the diagnostics tool (HardwareDiagnostics.exe beside this assembly), one run at a time,
    /// and feeds each line it prints to the caller.
    /// </summary>
    public sealed class CLIRun
    {
        /// <summary>
        /// POSIX signal number of SIGINT, passed to kill to interrupt the tool instead of ending it
        /// with Process.Kill.
        /// </summary>
        private const int SIGINT = 2;

        /// <summary>
        /// Resolved once, from the folder of the loaded assembly, when the class is first used.
        /// </summary>
        private static readonly string ToolPath =
            Path.Combine(Path.GetDirectoryName(typeof(CLIRun).Assembly.Location), "HardwareDiagnostics.exe");

        /// <summary>
        /// Process of the run in progress, null between runs; Run sets and clears it, and the stop
        /// and wait methods read it.
        /// </summary>
        private Process _process;

        /// <summary>
        /// Set by KillProcessWithCtrlC so Run reports an interrupted run as cancelled, whatever
        /// exit code the tool gives; Run resets it at each start.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// One shared instance, so the stop and wait methods reach the run started by any caller.
        /// </summary>
        public static CLIRun Instance { get; } = new CLIRun();

        public DiagnosticType CurrentDiagnosticType { get; set; }

        public bool IsDiagRunning => _process != null;

        /// <summary>
        /// The module names follow the verb, e.g. ["cpu", "memory"] gives "list cpu memory"; no
        /// token can end this run.
        /// </summary>
        public int RunAllListResources(List<string> modules, Func<string, bool> lineResponder) =>
            Run("list " + string.Join(" ", modules), lineResponder, CancellationToken.None, CancellationToken.None);

        /// <summary>
        /// Either token kills the tool; each argument becomes one comma-joined token after "run".
        /// </summary>
        public int RunAllDiagnostics(List<Arguments> arguments, Func<string, bool> lineResponder,
            CancellationToken cancellationToken, CancellationToken executionToken, CLIConfig cliConfig) =>
            Run("run " + string.Join(" ", arguments.Select(a => $"{a.ModuleName},{a.Resource},{a.DiagnosticId},{a.ShortName}")),
                lineResponder, cancellationToken, executionToken);

        /// <summary>
        /// Lists the devices for bad-sector recovery; no token can end this run.
        /// </summary>
        public int RunGetDevicesRecoverBadSector(Func<string, bool> lineResponder) =>
            Run("rbs-list", lineResponder, CancellationToken.None, CancellationToken.None);

        /// <summary>
        /// A recovery that is stopped or cancelled returns the tool's code for a cancelled run, 1, so
        /// the caller does not pass the devices it left unfinished.
        /// </summary>
        public int RunDevicesRecoverBadSector(List<string> devices, Func<string, bool> lineResponder,
            CancellationToken cancellationToken, CancellationToken executionToken)
        {
            try
            {
                return Run("rbs-recover " + string.Join(" ", devices), lineResponder, cancellationToken, executionToken);
            }
            catch (OperationCanceledException)
            {
                return 1;
            }
        }

        /// <summary>
        /// Interrupts the running tool; returns its process id, 0 when none runs.
        /// </summary>
        public int StopCli()
        {
            // Captured before signalling, since Run clears _process once the tool exits.
            var process = _process;
            KillProcessWithCtrlC();
            return process?.Id ?? 0;
        }

        public void KillProcessWithCtrlC()
        {
            // Read once so the null check and the Id refer to the same process.
            var process = _process;
            if (process != null)
            {
                // Set before the signal so Run sees it when the tool's output ends.
                _stopped = true;
                // Sends SIGINT through libc, letting the tool handle the interrupt itself.
                kill(process.Id, SIGINT);
            }
        }

        /// <summary>
        /// Waits for the running tool to end; kills it first when asked.
        /// </summary>
        public void WaitDiagFinish(bool kill)
        {
            // Kill here means Process.Kill, not the interrupt signal.
            if (kill)
            {
                Kill();
            }

            // Polls every 100 ms until Run clears _process in its finally block; returns at once
            // when no run is active.
            while (IsDiagRunning)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns the tool's exit code; throws OperationCanceledException when a token is cancelled
        /// or the tool was stopped.
        /// </summary>
        private int Run(string arguments, Func<string, bool> lineResponder, CancellationToken cancellationToken, CancellationToken executionToken)
        {
            LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "CLIRun begin: " + arguments);
            // Cleared first so a stop from an earlier run does not mark this one as stopped.
            _stopped = false;
            // Output must be redirected to be read line by line, and redirection needs
            // UseShellExecute false.
            var process = _process = Process.Start(new ProcessStartInfo(ToolPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            try
            {
                // Either token kills the tool while output is read; the registrations are disposed
                // after exit, so a later cancellation cannot reach the next run's process.
                using (cancellationToken.Register(Kill))
                using (executionToken.Register(Kill))
                {
                    string line;
                    // ReadLine returns null once the tool closes its output, normally at exit.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        lineResponder(line);
                    }

                    process.WaitForExit();
                }

                // Checked after exit, so a killed run throws instead of returning the code it was
                // killed with.
                cancellationToken.ThrowIfCancellationRequested();
                executionToken.ThrowIfCancellationRequested();
                if (_stopped)
                {
                    throw new OperationCanceledException("The diagnostics tool was stopped");
                }

                LogUtil.Logger.Log(LogUtil.Logger.Level.Info, "CLIRun end, code " + process.ExitCode);
                return process.ExitCode;
            }
            finally
            {
                // Runs after a throw too, so IsDiagRunning turns false and WaitDiagFinish returns.
                _process = null;
                process.Dispose();
            }
        }

        private void Kill()
        {
            try
            {
                // Process.Kill can throw, e.g. when the process has already exited; that is only
                // logged.
                _process?.Kill();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Warn, "CLIRun kill: " + ex.Message);
            }
        }

        /// <summary>
        /// POSIX kill(pid, sig) from libc, sending a signal to a process by id.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }
}
