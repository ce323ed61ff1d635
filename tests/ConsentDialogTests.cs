/*
 * Checks that the consent dialog's Agree and Disagree requests reach the service and change the
 * enable value under HKLM. The extern alias takes DataCollection.Rpc from the consent dialog's
 * assembly. The test starts VantageService.exe serve and waits for its first line. It then sends
 * enable 1 and then 0, reading each back from the registry, and closes standard input to end the
 * service.
 */
extern alias consent;

using System.Diagnostics;
using System.IO;
using consent::DataCollection.Rpc;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

// Both test classes clear and read HKLM\SOFTWARE\CALTETIX: they run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The consent dialog does not run under Mono: its Agree/Disagree request, built as
    /// NotifierWindow.SetEnable builds it, goes through its RpcClientEx to the service stand-in.
    /// </summary>
    public class ConsentDialogTests
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(ConsentDialogTests).Assembly.Location);

        /// <summary>
        /// Sends a SetRegistryValue request of the UwpDirect contract, with the serialized registry
        /// model as its payload. A reply without ErrorCode 0 fails the test at once.
        /// </summary>
        private static void SetEnable(int val)
        {
            RegistryModel registryModel = new RegistryModel()
            {
                Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\CALTETIX\DataCollection",
                key = "enable",
                value = val,
                registryValueKind = RegistryValueKind.DWord
            };
            var args = new RpcRequest()
            {
                contract = "UwpDirect",
                command = "SetRegistryValue",
                payload = JsonConvert.SerializeObject(registryModel)
            };
            Assert.Contains("\"ErrorCode\":0", new RpcClientEx().MakeRequest(JsonConvert.SerializeObject(args), null));
        }

        private static object Enable()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CALTETIX\DataCollection"))
            {
                // key? gives null when the key is missing, so the comparison fails instead of
                // throwing.
                return key?.GetValue("enable");
            }
        }

        [Fact]
        public void AgreeAndDisagreeAreWrittenByTheService()
        {
            var service = Process.Start(new ProcessStartInfo("mono", "VantageService.exe serve")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin,
            });
            // No request is sent until the service has printed its Serving line.
            Assert.StartsWith("Serving", service.StandardOutput.ReadLine());

            SetEnable(1);
            Assert.Equal(1, Enable());
            SetEnable(0);
            Assert.Equal(0, Enable());

            service.StandardInput.Close();
            Assert.True(service.WaitForExit(10000));
        }
    }
}
