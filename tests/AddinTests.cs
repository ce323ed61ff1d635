/*
 * Runs VantageService.exe once in add-in mode and checks what the DataCollection add-in logged and
 * reported. The fixture first seeds registry keys and a fake power_supply folder, and clears old
 * logs and the prediction database. It then starts the service under mono with POWER_SUPPLY_PATH
 * pointing at that folder and waits for five app samples. Finally it changes a watched registry
 * value and parses the first line starting with Report: as JSON. xUnit builds the fixture once and
 * shares it across the three tests, which only read the logs and the parsed report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the DataCollection add-in through the service stand-in once, with the user's
    /// consent, a battery, the registry and a busy white-listed app, and changes a watched registry value.
    /// </summary>
    public class AddinRun : IDisposable
    {
        /// <summary>
        /// Both logs are deleted before the start, so every check reads this run's lines only.
        /// </summary>
        public static readonly string Log = Path.Combine(Path.GetTempPath(), "CALTETIX", "Logs", "VantageService.exe.log");
        public static readonly string ProviderLog = Path.Combine(Path.GetTempPath(), "CALTETIX", "Logs", "DataProvider.exe.log");
        private static readonly string Supply = Path.Combine(Path.GetTempPath(), "power_supply");
        private readonly Process _service;
        /// <summary>
        /// exec turns the shell into yes itself, so the process seen and later killed is yes, the
        /// name seeded in service_white_list. Writing to /dev/null keeps one core busy for the
        /// CPU-time check.
        /// </summary>
        private readonly Process _busy = Process.Start(new ProcessStartInfo("sh", "-c \"exec yes > /dev/null\"") { UseShellExecute = false });

        public JObject Report { get; }

        /// <summary>
        /// Values come in name, value pairs, so an odd count throws IndexOutOfRangeException on the
        /// last name. An int is stored as a DWORD and a string as a string value, so the "1" below
        /// is a string.
        /// </summary>
        private static void Set(string path, params object[] namesAndValues)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                for (var i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// Polls up to 300 times, 100 ms apart (about 30 seconds), then returns without failing. A
        /// timeout shows up only later, as a failed assertion.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public AddinRun()
        {
            Set(@"SOFTWARE\CALTETIX\DataCollection", "enable", 1, "send_gadata_interval", 0);
            Set(@"SOFTWARE\CALTETIX\NPSpeed\ALS", "Capibility", 1, "AlsCheckVal", 0);
            Set(PowerPredictLib.Constant.POWERPREDICT_REG_PATH, "l_polling_duration_time", "1", "service_white_list", "yes");
            Set(@"SOFTWARE\WOW6432Node\Evritra\SmartStandby", "IsEnabled", 1, "IsAutonomic", 0, "ActiveTimeStart", "08:00", "ActiveTimeEnd", "23:00", "DayOfWeekOff", 130);
            // Each entry is a file under the fake supply folder. The test below expects
            // energy_full 50000000 to come back as 50000 in the report.
            foreach (var (file, value) in new[] { ("BAT0/type", "Battery"), ("BAT0/energy_full", "50000000"), ("BAT0/cycle_count", "123"), ("BAT0/capacity", "80"), ("AC/type", "Mains"), ("AC/online", "0") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Supply, file)));
                File.WriteAllText(Path.Combine(Supply, file), value);
            }
            File.Delete(Log);
            File.Delete(ProviderLog);
            File.Delete(PowerPredictionRun.Db);

            var start = new ProcessStartInfo("mono", "VantageService.exe addin")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(typeof(AddinRun).Assembly.Location),
            };
            start.EnvironmentVariables["POWER_SUPPLY_PATH"] = Supply;
            _service = Process.Start(start);
            // Splitting on the marker gives one more piece than it has occurrences, so Length > 5
            // means at least five finished samples.
            WaitFor(() => File.Exists(Log) && File.ReadAllText(Log) is var log && log.Contains("Data items started") &&
                         log.Split(new[] { "TransformAppInfo end" }, StringSplitOptions.None).Length > 5); // five samples

            // The value changes only after the samples, so the add-in sees a change of a watched
            // value. The report then tells the state that ended, which the first test expects to
            // be off.
            Set(@"SOFTWARE\CALTETIX\NPSpeed\ALS", "AlsCheckVal", 1);
            // ReadLine blocks, so reading runs on a task the constructor stops waiting for after
            // 30 seconds. Lines before the report are skipped.
            var reading = System.Threading.Tasks.Task.Run(() =>
            {
                string line;
                while ((line = _service.StandardOutput.ReadLine()) != null && !line.StartsWith("Report: "))
                {
                }
                return line;
            });
            // Report stays null when no report line came in time or the output ended first.
            Report = reading.Wait(30000) && reading.Result != null ? JObject.Parse(reading.Result.Substring("Report: ".Length)) : null;
        }

        public void Dispose()
        {
            // Closing standard input ends a service run in these tests, as the consent test
            // checks. The wait is capped at 30 seconds.
            _service.StandardInput.Close();
            _service.WaitForExit(30000);
            _busy.Kill();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX\NPSpeed\ALS", false);
            Registry.LocalMachine.DeleteSubKeyTree(PowerPredictLib.Constant.POWERPREDICT_REG_PATH, false);
        }
    }

    public class AddinTests : IClassFixture<AddinRun>
    {
        private readonly AddinRun _run;

        public AddinTests(AddinRun run)
        {
            _run = run;
        }

        [Fact]
        public void AddinJoinsTheDataProviderAndReportsAWatchedChange()
        {
            // Launched, connected back, asked by the items, answered.
            Assert.Contains("ReconectToServer begin, endpoint:", File.ReadAllText(AddinRun.Log));
            var provider = File.ReadAllText(AddinRun.ProviderLog);
            Assert.Contains("command:als_issupport", provider);
            Assert.Contains("command:get_display_count", provider);
            Assert.Contains("MakeRequest end, retValue:False", File.ReadAllText(AddinRun.Log));
            // The report tells the state that ended.
            Assert.Equal("off", (string)_run.Report["LongBatteryAlsData.AlsData"]);
        }

        [Fact]
        public void ItemsReportThisMachineAndTheSeededRegistry()
        {
            // The expected name is the text after the colon of the first model name line in this
            // machine's /proc/cpuinfo.
            var cpu = File.ReadAllLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();
            Assert.Equal(cpu, (string)_run.Report["CpuData.Cpu"]);
            Assert.Equal("50000", (string)_run.Report["BatteryFullChargedCapacityData.BatteryFullchargedCapacity"]);
            Assert.Equal("123", (string)_run.Report["BatteryCycleCountData.BatteryCycleCount"]);
            Assert.Equal("80", (string)_run.Report["ChargePercentData.ChargePercentStart"]);
            Assert.Equal("manual_tuning", (string)_run.Report["SmartStandyModeData.SmartStandyData"]);
            Assert.Equal(Environment.OSVersion.VersionString, (string)_run.Report["OsVersionData.OsVersion"]);
        }

        [Fact]
        public void ReportCarriesTheRunningAppsOfTheGaCollection()
        {
            Assert.Equal("app_cpu_time", (string)_run.Report["AppsCpuTimeData.GetAppsCpuTime"]["data_type"]);
            // The busy app uses one core: about one CPU-second a second since the first sample.
            Assert.InRange((double)_run.Report["AppsCpuTimeData.GetAppsCpuTime"]["datas"]["yes_cpu_time"], 0.5, 1.5);
            Assert.True((double)_run.Report["OthersCpuTimeData.GetOthersCpuTime"]["other_cpu_time"]["mono_sgen_cpu_time"] > 0);
            Assert.NotNull(_run.Report["OthersMemoryWorkingData.GetOthersMemoryWorking"]["other_memory_working"]["mono_sgen_memory_working"]);
            // An app with no product name is shown by its name.
            Assert.DoesNotContain(((JObject)_run.Report["OthersData.GetOthersName"]["other_name"]).Properties(), p => (string)p.Value == "");
        }
    }
}
