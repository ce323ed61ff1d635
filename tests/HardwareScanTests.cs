/*
 * Tests the hardware-scan plug-in both through VantageService.exe and inside this process. Most
 * tests start the service in hardwarescan mode with a method and a JSON payload and read its
 * output lines: any Progress lines, then one line reading method result code: payload. A test can
 * write CancelScan to the running service's standard input, and closing that input lets the run
 * end. Other tests call BaseContract.Instance directly, or feed the CLI parser and its trackers
 * lines in the diagnostics tool's format.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.Devices;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper.CLILogParser;
using Evritra.Vantage.HardwareScanLegacy.Modules;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;


namespace Tests
{
    /// <summary>
    /// The hardware-scan plug-in, called by the service stand-in (or as the service calls it),
    /// running the diagnostics tool's stand-in.
    /// </summary>
    public class HardwareScanTests
    {
        /// <summary>
        /// Folder of the test assembly, used as the working directory so mono finds
        /// VantageService.exe there.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(HardwareScanTests).Assembly.Location);
        private const string Settings = @"SOFTWARE\CALTETIX\HardwareScan";
        /// <summary>
        /// The part after the last ::: splits on dots into diagnostic id 1, test id 101, parameter
        /// QUICK and supported 1, as the parser test checks.
        /// </summary>
        private const string CpuQuick = "CPU:::0:::1.101.QUICK.1";
        /// <summary>
        /// Single quotes let this fit a C# string; Start turns them into escaped double quotes. The
        /// cpu request is expected to pass and the battery one to fail.
        /// </summary>
        private const string Scan = "{'Requests':[{'Tests':[{'Id':'CPU:::0:::1.101.QUICK.1','GroupId':'0','ModuleName':'cpu'}]}," +
                                    "{'Tests':[{'Id':'BATTERY:::0:::1.401.HEALTH.1','GroupId':'0','ModuleName':'battery'}]}]}";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts without these two keys.
        /// The previous-results test relies on this to find none at first.
        /// </summary>
        public HardwareScanTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Settings, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX\HardwareDiagnostics", false);
        }

        private static Process Start(string method, string payload)
        {
            // Each single quote becomes an escaped double quote, so the whole payload stays one
            // quoted argument and {'TestGroup':'Quick'} arrives as {"TestGroup":"Quick"}.
            return Process.Start(new ProcessStartInfo("mono", $"VantageService.exe hardwarescan {method} \"{payload.Replace("'", "\\\"")}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin,
            });
        }

        /// <summary>
        /// What the service printed: the progress messages, then the result's payload.
        /// </summary>
        private static string[] Service(string method, string payload = "")
        {
            var service = Start(method, payload);
            service.StandardInput.Close();
            // All output is read before WaitForExit, so a full pipe cannot keep the service
            // blocked. RemoveEmptyEntries drops the empty piece after the last newline.
            var lines = service.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            service.WaitForExit();
            return lines;
        }

        /// <summary>
        /// Takes the text after the first colon of the last line, for example the JSON after
        /// GetStatus result 0:, since the method name and code hold no colon.
        /// </summary>
        private static JToken Result(string[] lines) =>
            JToken.Parse(lines.Last().Substring(lines.Last().IndexOf(':') + 1));

        [Fact]
        public void ContractVersionAndStatus()
        {
            // Single also proves that no progress line came first.
            Assert.Equal("GetContractVersion result 0: {\"LegacyPlugin\":false,\"PluginVersion\":\"0.0.0.0\"}", Service("GetContractVersion").Single());
            Assert.Equal("GetStatus result 0: {\"IsScanInProgress\":false}", Service("GetStatus", "{}").Single());
        }

        [Fact]
        public void PreScanInformationWarnsOnLowBattery()
        {
            IBaseContract contract = BaseContract.Instance;
            const string request = "{\"Tests\":[{\"ModuleName\":\"cpu\"}]}";
            try
            {
                // Offline at 15% adds connect-power after the cpu module's message; online at the
                // same charge gives the cpu message alone.
                PowerStatus.SetState(PowerLineStatus.Offline, 0.15f);
                Assert.Equal(new[] { "do-not-use-cpu", "connect-power" },
                    JObject.Parse(contract.GetPreScanInformation(request).Result)["Messages"].Select(m => (string)m["Id"]));
                PowerStatus.SetState(PowerLineStatus.Online, 0.15f);
                Assert.Equal(new[] { "do-not-use-cpu" },
                    JObject.Parse(contract.GetPreScanInformation(request).Result)["Messages"].Select(m => (string)m["Id"]));
            }
            finally
            {
                // Restored to online and full, so later tests in this process see no low battery.
                PowerStatus.SetState(PowerLineStatus.Online, 1);
            }
        }

        [Theory]
        [InlineData("Quick", CpuQuick)]
        [InlineData("Extended", "CPU:::0:::2.102.LOAD.1")]
        public void ItemsToScanListTheGroupsTests(string group, string test)
        {
            // The unknown module nosuch adds nothing: only the cpu contract and one test of the
            // asked group come back.
            var items = Result(Service("GetItemsToScan", "{'TestGroup':'" + group + "','Modules':['cpu','nosuch']}"));
            Assert.Equal("SystemManagement.HardwareScan.CPU", (string)items["MapContractName"].Single()["Value"]);
            Assert.Equal(test, (string)items["CategoryInformation"].Single()["Groups"].Single()["Tests"].Single()["Id"]);
        }

        [Fact]
        public void ScanReportsProgressAndAResultPerGroupAndTest()
        {
            var lines = Service("DoScan", Scan);
            Assert.StartsWith("Progress: ", lines[0]);
            // Group results of all responses are flattened in order, cpu then battery.
            var groups = Result(lines)["Responses"].SelectMany(r => r["GroupResults"]).ToList();
            Assert.Equal(new[] { "hardwareScan.groupResult.success", "hardwareScan.groupResult.fail" }, groups.Select(g => (string)g["ResultDescription"]));
            Assert.Equal(new[] { "Pass", "Fail" }, groups.Select(g => ((TestResultType)(int)g["TestResults"].Single()["Result"]).ToString()));
            Assert.Equal("hardwareScan.finalResult.fail", (string)Result(lines)["ResultDescription"]);
        }

        [Fact]
        public void CancelDuringAScanKeepsTheLastScanDate()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Settings))
            {
                key.SetValue("LastScanDate", "20240101000000");
            }

            // Three modules with two tests each, so the scan runs long enough to cancel.
            // CPU.101.QUICK.102.LOAD gives CPU:::0:::1.101.QUICK.1 and CPU:::0:::2.102.LOAD.1,
            // both in module cpu.
            var service = Start("DoScan", "{'Requests':[" + string.Join(",", new[] { "CPU.101.QUICK.102.LOAD", "MEMORY.201.QUICK.202.PATTERN", "STORAGE.301.SMART.302.RANDOM_SEEK" }
                .Select(m => m.Split('.')).Select(m => $"{{'Tests':[{{'Id':'{m[0]}:::0:::1.{m[1]}.{m[2]}.1','GroupId':'0','ModuleName':'{m[0].ToLower()}'}}," +
                                                       $"{{'Id':'{m[0]}:::0:::2.{m[3]}.{m[4]}.1','GroupId':'0','ModuleName':'{m[0].ToLower()}'}}]}}")) + "]}");
            // The first progress line shows the scan has begun, so the cancel arrives during it.
            Assert.StartsWith("Progress: ", service.StandardOutput.ReadLine());
            service.StandardInput.WriteLine("CancelScan");
            service.StandardInput.Close();
            var lines = service.StandardOutput.ReadToEnd();
            service.WaitForExit();
            Assert.Contains("CancelScan result 0: {\"CancelStatus\":\"OK\"}", lines);
            // A cancelled scan returns an empty result: default date, null codes and responses,
            // and 0 percent.
            Assert.Contains("DoScan result 0: {\"StartDate\":\"0001-01-01T00:00:00\",\"FinalResultCode\":null,\"ResultDescription\":null,\"PercentageComplete\":0,\"Responses\":null}", lines);
            using (var key = Registry.LocalMachine.OpenSubKey(Settings))
            {
                Assert.Equal("20240101000000", key.GetValue("LastScanDate"));
            }
        }

        [Fact]
        public void BadSectorDevicesAndTheirRecovery()
        {
            Service("GetItemsToScan", "{'TestGroup':'Quick','Modules':['storage']}");
            var devices = Result(Service("GetDevicesRecoverBadSectors"));
            Assert.Equal("Made-up SSD 512 GB", (string)devices["CategoryInformation"].Single()["Groups"].Single()["Name"]);

            var lines = Service("DoRecoverBadSectors", "{'Devices':['0','1']}");
            Assert.StartsWith("Progress: ", lines[0]);
            var recovered = Result(lines)["Devices"];
            // Device 0 recovers with 2 bad sectors and device 1 is NonFixable with 5, in the order
            // asked.
            Assert.Equal(new[] { "Pass", "NonFixable" }, recovered.Select(d => ((TestResultType)(int)d["Status"]).ToString()));
            Assert.Equal(new long[] { 2, 5 }, recovered.Select(d => (long)d["NumberOfBadSectors"]));
        }

        [Fact]
        public void CancelDuringARecoveryPassesNoUnfinishedDevice()
        {
            var service = Start("DoRecoverBadSectors", "{'Devices':['1','0']}");
            Assert.StartsWith("Progress: ", service.StandardOutput.ReadLine());
            service.StandardInput.WriteLine("CancelScan");
            service.StandardInput.Close();
            var lines = service.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            service.WaitForExit();
            Assert.Contains("CancelScan result 0: {\"CancelStatus\":\"OK\"}", lines);
            // Splitting once on a colon and space keeps any such pair inside the JSON intact.
            var recovered = JToken.Parse(lines.Single(l => l.StartsWith("DoRecoverBadSectors result")).Split(new[] { ": " }, 2, StringSplitOptions.None)[1])["Devices"];
            // Devices were asked as 1 then 0. The one in progress at the cancel stays Testing and
            // the other NotStarted, so neither is reported as passed.
            Assert.Equal(new[] { TestResultType.Testing, TestResultType.NotStarted }, recovered.Select(d => (TestResultType)(int)d["Status"]).ToArray());
        }

        [Fact]
        public void ARecoveryThatThrowsPassesNoUnfinishedDevice()
        {
            IBaseContract contract = BaseContract.Instance;
            // The progress callback throws, as when the service has gone; a result is still
            // returned.
            var recovered = JObject.Parse(contract.DoRecoverBadSectors("{\"Devices\":[\"0\"]}", response => throw new IOException("The service is gone")).Result)["Devices"].Single();
            Assert.Equal(new object[] { TestResultType.Testing, 0 }, new object[] { (TestResultType)(int)recovered["Status"], (int)recovered["PercentageComplete"] });
        }

        [Fact]
        public void PreviousResultsAndScanLogAfterAScan()
        {
            // No previous results yet, since the constructor cleared the keys.
            Assert.False((bool)Result(Service("GetPreviousResults"))["hasPreviousResults"]);
            Service("DoScan", Scan);

            var previous = Result(Service("GetPreviousResults"));
            Assert.True((bool)previous["hasPreviousResults"]);
            Assert.Equal(new[] { "cpu", "battery" }, previous["modulesResults"].Select(g => (string)g["ModuleName"]));
            Assert.Equal(TestResultType.Fail, (TestResultType)(int)previous["modulesResults"][1]["TestResults"].Single()["Result"]);
            Assert.Contains("EndDiag|Id=401|Progress=100|SuiteProgress=100|Result=fail",
                Result(Service("GetScanLog"))["Lines"].Select(l => (string)l));
        }

        [Fact]
        public void APayloadThatFailsValidationIsRefused()
        {
            // An unknown TestGroup value and a missing TestGroup each give result code 1 with the
            // JSON error text.
            Assert.StartsWith("GetItemsToScan result 1: Error converting value \"Weekly\"", Service("GetItemsToScan", "{'TestGroup':'Weekly'}").Single());
            Assert.StartsWith("GetItemsToScan result 1: Required property 'TestGroup' not found", Service("GetItemsToScan", "{'Modules':['cpu']}").Single());
        }

        [Fact]
        public void ParserReadsTestLinesAndDeviceLists()
        {
            var test = TestInformation.FromLSCOutputLine(CpuQuick);
            Assert.Equal(new[] { "1", "101", "QUICK", "1" }, new[] { test.DiagnosticId, test.Id, test.ShortParameter, test.Supported });
            // Three dot fields instead of four give null.
            Assert.Null(TestInformation.FromLSCOutputLine("CPU:::0:::1.101.QUICK"));

            var modules = CLIParser.Instance.ParseSeparateModules(
                "BeginModule|Name=cpu\nResource|Id=0|Name=A|Udi=U\nProperty|Name=Cores|Index=0|Value=8\n" +
                "Test|Line=" + CpuQuick + "|Name=Quick|Description=D\nTest|Line=bad|Name=X|Description=Y\nEndModule|Name=cpu\nBeginModule|Name=memory\nEndModule|Name=memory\n");
            // Two BeginModule and EndModule blocks give two modules, the memory one empty; the
            // Line=bad test is dropped.
            Assert.Equal(2, modules.Count);
            var device = CLIParser.Instance.ParseListDevices(modules[0]).Single();
            Assert.Equal("8", device.Properties[Tuple.Create("Cores", "0")]);
            Assert.Equal("Quick", device.TestList.Single().Name);
            Assert.Empty(CLIParser.Instance.ParseListDevices(modules[1]));
        }

        [Theory]
        [InlineData("pass", TestResultType.Pass, "001")]
        [InlineData("fail", TestResultType.Fail, "002")]
        [InlineData("cancelled", TestResultType.Cancelled, "002")]
        public void TrackersFollowLinesThatPassFailAndCancel(string result, TestResultType type, string anyFailed)
        {
            var diag = new RunningDiagnostic();
            var suite = new DiagnosticSuite();
            var sectors = new BadSectorsSuite();
            // The same five lines, each parsed once, are fed to both trackers; the suite's last
            // line carries anyFailed.
            foreach (var line in new[]
                     {
                         "BeginDiagSuite|Name=CPU|Resource=0|Progress=0", "BeginDiag|Id=101|Progress=0|SuiteProgress=0",
                         "Diag|Id=101|Progress=50|SuiteProgress=25", "EndDiag|Id=101|Progress=100|SuiteProgress=50|Result=" + result,
                         "EndDiagSuite|Name=CPU|Resource=0|Progress=100|ResultCode=C|AnyFailedTest=" + anyFailed,
                     }.Select(CLIParser.Instance.ParseLine<string>))
            {
                diag.update(line);
                suite.update(line);
            }

            Assert.Equal(new object[] { RunningDiagnostic.RunningState.Ended, "101", 100, type }, new object[] { diag.State, diag.TestId, diag.Progress, CLIParser.ParseResult(diag.ResultString) });
            Assert.Equal(new object[] { DiagnosticSuite.RunningState.Ended, "CPU", "C", anyFailed }, new object[] { suite.State, suite.Name, suite.ResultCode, suite.AnyFailedTest });

            // -1 means no device is being recovered yet.
            Assert.Equal(-1, sectors.CurrentDeviceInRecover);
            sectors.update(CLIParser.Instance.ParseBadSectorsLine("BeginRecover|Device=1|Name=SSD|Progress=0"));
            sectors.update(CLIParser.Instance.ParseBadSectorsLine("Recover|Device=1|Progress=50|TimeSpent=00:01|ReadSectors=5|BadSectors=1|NonFixedSectors=0"));
            // The Recover line sets device 1, Testing, 50 percent and 5 read sectors.
            Assert.Equal(new object[] { 1, TestResultType.Testing, 50, 5L }, new object[] { sectors.CurrentDeviceInRecover, sectors.Status, sectors.Progress, sectors.ReadSectors });
            sectors.update(CLIParser.Instance.ParseBadSectorsLine("EndRecover|Device=1|Progress=100|TimeSpent=00:02|ReadSectors=10|BadSectors=1|NonFixedSectors=0|Result=" + result));
            // EndRecover ends the tracker: its result word sets the status, and its time spent
            // replaces the earlier one.
            Assert.Equal(new object[] { BadSectorsSuite.RunningState.Ended, type, "00:02" }, new object[] { sectors.State, sectors.Status, sectors.TimeSpent });
        }
    }
}
