/*
 * Entry point of the installer helper. It checks that a trusted parent launched it and that its
 * data folders exist, sets up logging, parses the command line and records the product version in
 * the registry. The uninstall and add-in removal commands run their cleanup synchronously and
 * return. Any other command wires handlers onto the install state machine, starts the RPC server
 * and blocks until the machine reaches Finish and sets ExitEvent. Any exception is logged and
 * reported through ProgressReport before the process ends.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.InstallerHelper.Install;
using Evritra.VantageService.InstallerHelper.CaltetixInstall;
using Evritra.VantageService.InstallerHelper.Services;
using Evritra.VantageService.InstallerHelper.StateMachine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.LogUtil.Writers;
using Microsoft.Win32;

namespace Evritra.VantageService.InstallerHelper
{
    internal class Program
    {
        private static readonly string EvritraFolder = Environment.ExpandEnvironmentVariables(@"%programdata%\CALTETIX") ?? "";
        /// <summary>
        /// Shared with the RPC responder through InstallerHelperService; the state machine's
        /// Finished handler sets it, and both the main thread and WaitExit requests wait on it.
        /// </summary>
        private static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        private const string LoggerName = "Evritra.Vantage.InstallerHelper";
        private static Param _launchParam;

        private static void Main(string[] args)
        {
            try
            {
                ProgressReport.ReportProgress(ProgressReport.SvcInstallSteps.Start);
                // Runs before Logger.Setup; a validation failure throws straight to the catch
                // below, which reports it through ProgressReport.
                ValidateRunningContext();
                Logger.Setup(new FileWriter(LoggerName));
                _launchParam = LaunchParamHelper.ToParam(args);
                Logger.Info("InstallerHelper launch with param: " + _launchParam.Command);
                // Stores the ProductVersion parsed from InstParam as a string value; an empty
                // result writes nothing, and an existing non-empty value is kept.
                RegistryService.SetMachineSupportVersionItemVal(RegistryService.ProductVersion_Name,
                    RegistryService.GetRegistryValueFromParam(_launchParam.InstParam), RegistryValueKind.String);

                // Both removal commands return early, so the state machine handlers and the RPC
                // server are never set up for them.
                if (_launchParam.Command.Equals("/Uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    var uninstallHelper = new UninstallService();
                    uninstallHelper.Uninstall();
                    Installer.Uninstall(_launchParam.TempFolder, _launchParam.InstallFolder, _launchParam.InstParam);
                    BatteryAIInstaller.Uniinstall();
                    return;
                }

                if (_launchParam.Command.Equals("/REMOVEADDINS", StringComparison.OrdinalIgnoreCase))
                {
                    CaltetixInstaller.Uninstall();
                    BatteryAIInstaller.Uniinstall();

                    return;
                }

                // The handlers must be attached before WaitTillInstallComplete fires the first
                // trigger; otherwise entering Installing or Finish would raise events with no
                // subscribers.
                ConfigureStateMachineEvents();
                WaitTillInstallComplete();
            }
            catch (Exception e)
            {
                Logger.Error("Exit with exception:" + e.Message);
                ProgressReport.ReportException(e);
                
            }
        }

        /// <summary>
        /// Raised on a thread-pool task when the machine enters Installing; firing ActionDone then
        /// moves it to Finish, whose handler releases ExitEvent.
        /// </summary>
        private static void OnInstallTriggered(object sender, EventArgs eventArgs)
        {
            Logger.Info("Install-param-cmd: " + _launchParam.Command + " TempFolder: " + _launchParam.TempFolder +
                        "   InstallFolder:" + _launchParam.InstallFolder + "  InstParam:" + _launchParam.InstParam);
            Installer.Install(_launchParam.TempFolder, _launchParam.InstallFolder, _launchParam.InstParam);
            SetInstallState();
            InstallStatemachine.Instance.Fire(InstallStateTrigger.ActionDone);
        }

        private static void SetInstallState()
        {
            Logger.Info("SetInstallState.Entry");
            try

            {
                // CreateSubKey opens or creates the key, and the int 100 is stored as a DWORD only
                // after Installer.Install has returned.
                using (var upgradeKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\Upgrade"))
                {
                    if (upgradeKey != null)
                        upgradeKey.SetValue("installPosition", 100);
                }


                
            }
            catch (Exception ex)
            {
               Logger.Error($"SetInstallState has a Exception { ex.Message}");
            }
             
            Logger.Info("SetInstallState.End");
        }
        private static void OnInstanceOnFinished(object sender, EventArgs eventArgs)
        {
            ExitEvent.Set();
        }

        private static void ValidateRunningContext()
        {
            ValidateParentProcess();
            ValidateEvritraFolder();
            ValidateVantageFolder();
        }

        private static void ValidateVantageFolder()
        {
            bool folderCreated = SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot);

            // Kill legacy Vantage service and helper if any and try again.
            if (!folderCreated)
            {
                VantageInstallProcessHelper.TryKillAllVantageProcesses();
                folderCreated = SystemSecureFolder.CreateFolder(VantageConfigUtil.ServiceConfigRoot);
            }

            // If the second attempt also fails, the exception ends Main through its catch before
            // logging is set up.
            if (!folderCreated)
            {
                throw new Exception("Vantage folder can not be fixed secure.");
            }
        }

        private static void ValidateEvritraFolder()
        {
            bool folderCreated = Evritra.Vantage.SetupUtility.Utilities.DirectoryUtil.CreateFolderIfNotExisted(
                EvritraFolder);

            if (!folderCreated)
            {
                throw new Exception("Evritra folder can not be created.");
            }
        }

        private static void ValidateParentProcess()
        {
            CvHelper.SetBypassCv(CvHelper.ShouldBypassCv());

            if (!Process.GetCurrentProcess().IsParentProcessTrusted())
            {
                throw new Exception("Exit InstallerHelper because parent process is not trusted");
            }
        }

        private static void ConfigureStateMachineEvents()
        {
            InstallStatemachine.Instance.Finished += OnInstanceOnFinished;
            InstallStatemachine.Instance.InstallTriggered += OnInstallTriggered;
        }

        /// <summary>
        /// Starts the RPC server first so an Install request can arrive, then signals the waiting
        /// service. Unless InstParam is WaitCommand, it fires InstallCommand itself. When the
        /// ancestor service process exits, SvcExited moves a still-pending machine into Installing;
        /// during Installing that trigger is refused and Fire returns false. The method then blocks
        /// on ExitEvent before stopping the server.
        /// </summary>
        private static void WaitTillInstallComplete()
        {
            var installerHelperServce = new InstallerHelperService(ExitEvent);
            installerHelperServce.Start();

            NotifyServiceRpcServerReady();

            if (!_launchParam.InstParam.Equals("WaitCommand",StringComparison.InvariantCultureIgnoreCase))
            {
                InstallStatemachine.Instance.Fire(InstallStateTrigger.InstallCommand);                
            }

            using (var svcProc = VantageInstallProcessHelper.GetAncestorSvcProc())
            {
                if (svcProc == null)
                {
                    Logger.Warn("Failed to find service process.");
                }

                // If no service process is found, the wait is skipped and SvcExited fires at once.
                svcProc?.WaitForExit();
                Logger.Info("Service Exited");
            }

            InstallStatemachine.Instance.Fire(InstallStateTrigger.SvcExited);

            ExitEvent.WaitOne();
            installerHelperServce.Stop();
        }

        private static void NotifyServiceRpcServerReady()
        {
            try
            {
                // Opens a named event created by another process and sets it; if the event does
                // not exist, OpenExisting throws and the error is only logged, so startup
                // continues.
                var evt = EventWaitHandle.OpenExisting("B539B208-FCDC-43CE-AB4E-7D66EC7A932C",
                    EventWaitHandleRights.Modify);
                evt.Set();
                evt.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Exception while NotifyVantageSvc. ErrMsg:" + e.Message);
            }
        }
    }
}
