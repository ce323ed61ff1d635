/*
 * Answers the VantageServiceInstall contract commands that InstallerHelperService's RPC server
 * routes here. Each known command gets a final response with code 0 and "Succeed"; an unknown
 * command gets code 404.
 */
using System.Threading;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService.InstallerHelper.StateMachine;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.VantageService.InstallerHelper.Services.ContractHandler
{
    internal static class VantageServiceInstallResponder
    {
        public const string Contract = "VantageServiceInstall";
        public const string GetStatusCommand = "GetStatus";
        public const string WaitExitCommand = "WaitExit";
        public const string InstallCommand = "Install";

        /// <summary>
        /// Assigned in the InstallerHelperService constructor, which runs before the server starts
        /// accepting WaitExit requests that block on it.
        /// </summary>
        public static ManualResetEvent ExitEvent { get; set; }

        public static Response HandleCommand(string command, string payload)
        {
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Final
            };

            switch (command)
            {
                case GetStatusCommand:
                    response.Payload = "InstallerHelper GetStatus Succeed";
                    break;
                case WaitExitCommand:
                    // Blocks this request until the install finishes and ExitEvent is set, then
                    // returns the success response.
                    ExitEvent.WaitOne();
                    break;
                case InstallCommand:
                    // The state machine accepts this only while in PendingInstall; in any other
                    // state Fire returns false and the response is unchanged.
                    InstallStatemachine.Instance.Fire(InstallStateTrigger.InstallCommand);
                    break;
                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }
    }
}
