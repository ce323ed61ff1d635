/*
 * Lists what the hardware-scan contract must provide to the service. Two members answer
 * synchronously with an (int, string) pair, and the rest return a Task that resolves to a string.
 * DoScan and DoRecoverBadSectors also take a callback that receives Response objects while the
 * long operation is still running, before the final string.
 */
using System;
using System.Threading.Tasks;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.Vantage.HardwareScanLegacy.Modules
{
    /// <summary>
    /// The methods of contract "SystemManagement.HardwareScan.General" that the service calls.
    /// </summary>
    public interface IBaseContract
    {
        string GetContractVersion();

        Task<string> GetStatus(string request);

        Task<string> GetPreScanInformation(string request);

        Tuple<int, string> GetItemsToScan(string payload);

        Task<string> DoScan(string request, Action<Response> intermediateResponseFunction, CLIConfig cliConfig);

        Task<string> CancelScan(string request);

        Tuple<int, string> GetDevicesRecoverBadSectors();

        Task<string> DoRecoverBadSectors(string request, Action<Response> intermediateResponseFunction);

        Task<string> GetPreviousResults();

        Task<string> GetScanLog(ScanLogConfig scanLogConfig);
    }
}
