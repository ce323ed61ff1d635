/*
 * Drives the whole power-prediction cycle once inside the add-in host and then checks what it left
 * behind. The fixture writes small thresholds to the registry and imitates a battery through files
 * under POWER_SUPPLY_PATH and the foreground window through FOREGROUND_WINDOW. It then starts a
 * busy yes process, the NPU server and the service in add-in mode, and works through the phases in
 * order: battery samples, a foreground change, AC power, then a visual-data request. xUnit builds
 * the fixture once for PowerPredictionTests, so each test only reads the database, log, files and
 * output that run produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DataCollection.Helper;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PowerPredictLib;
using PowerPredictLib.Helper;
using PowerPredictLib.Train;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PowerPredictLib's cycle in the add-in, started through the service stand-in once, with small
    /// thresholds: samples on a draining battery with a busy foreground app, a change of the
    /// foreground app, then AC (training, prediction) and BatteryAI/GetVisualProcessDatas; the NPU
    /// server's stand-in serves npu_pipe.
    /// </summary>
    public class PowerPredictionRun : IDisposable
    {
        /// <summary>
        /// The fixed database path the add-in writes to; the tests point the library's
        /// configuration here to read its rows.
        /// </summary>
        public static readonly string Db = "/usr/share/CALTETIX/Power/DataCollection/GADataDb.db";
        public static readonly string BatteryAI = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", "PCSettings_x", "LocalState", "NECPCSettingsData", "BatteryAI");
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "powerprediction");
        private static readonly string Supply = Path.Combine(Root, "power_supply");
        /// <summary>
        /// Output and Npu are filled from output-event threads, so every read and write takes a
        /// lock on the list.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        public readonly List<string> Npu = new List<string>();
        /// <summary>
        /// The row count just before the foreground app changes; the sampling test requires at
        /// least 14.
        /// </summary>
        public int RowsBeforeChange;
        public string Visual;
        private readonly List<Process> _processes = new List<Process>();

        /// <summary>
        /// Takes alternating names and values. An int is stored as a number and a string as a
        /// string, as SetValue infers the kind from the object.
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
        /// sqlite_master is checked first, so polling before the add-in has created its file or
        /// table yields 0 instead of throwing.
        /// </summary>
        public static int Rows() => File.Exists(Db) && DbHelper.Instance.QueryDataCount(Db, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'PowerPredictDb'") > 0
            ? DbHelper.Instance.QueryDataCount(Db, "SELECT COUNT(*) FROM PowerPredictDb") : 0;

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms for up to the given number of seconds and returns without error
            // on timeout; the later assertions catch any step that never happened.
            for (var i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private Process Start(string file, string arguments, List<string> lines, string folder = null)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder ?? "/" };
            // Every child process gets these variables, so the add-in reads the battery files and
            // the foreground process id from this folder.
            start.EnvironmentVariables["POWER_SUPPLY_PATH"] = Supply;
            start.EnvironmentVariables["FOREGROUND_WINDOW"] = Path.Combine(Root, "foreground");
            var process = Process.Start(start);
            if (lines != null)
            {
                // A null Data marks the end of the stream and is not stored.
                process.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
                process.BeginOutputReadLine();
            }
            // Tracked so Dispose can kill whatever is still running.
            _processes.Add(process);
            return process;
        }

        public PowerPredictionRun()
        {
            var bin = Path.GetDirectoryName(typeof(PowerPredictionRun).Assembly.Location);
            Set(@"SOFTWARE\CALTETIX\DataCollection", "enable", 1, "send_gadata_interval", 3600, "npu_available", 0);
            // The 14-row wait below matches l_Initial2_data, and l_percent_limit 0 is the
            // threshold that the prediction test compares energy_percent against.
            Set(Constant.POWERPREDICT_REG_PATH, "l_polling_duration_time", "1", "l_top_ap_duration", "1", "l_Initial1_data", "8", "l_Initial2_data", "14",
                "l_learning_step", "1", "l_learning_group", "1", "l_cycle_time", "1", "dev_mode", "1", "l_wnum_under", "0", "l_under_limit", "-1",
                "l_upper_limit", "1000", "l_upper_limit2", "1000", "service_white_list", "yes", "l_percent_limit", "0");
            Set(@"SOFTWARE\CALTETIX\NECPC Settings", "LESAppUserModelId", "PCSettings_x!App");
            Set(Constant.POWERMODE_REG_PATH, "EffectiveLifeTime", "100000", "BeforeLifeTime", "100");
            // Linux power_supply layout: energy values are in µWh, so this is 40 of 50 Wh, at 80 %
            // capacity with AC offline.
            foreach (var (file, value) in new[] { ("BAT0/type", "Battery"), ("BAT0/energy_full", "50000000"), ("BAT0/energy_now", "40000000"), ("BAT0/capacity", "80"), ("AC/type", "Mains"), ("AC/online", "0") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Supply, file)));
                File.WriteAllText(Path.Combine(Supply, file), value);
            }
            Directory.CreateDirectory(BatteryAI);
            File.WriteAllText(Path.Combine(BatteryAI, "appList.json"), "[{\"DisplayName\":\"Busy App\",\"ProcessName\":\"yes\",\"TargetPath\":\"/usr/bin/yes\",\"MetroIconPath\":\"yes.png\"}]");
            File.WriteAllText(Path.Combine(BatteryAI, "autoStartUp.json"), "[]");
            File.Delete(Path.Combine(BatteryAI, "predict.json"));
            File.Delete(Db);
            File.Delete(AddinRun.Log);

            // A busy foreground app, and the NPU server's stand-in.
            var busy = Start("sh", "-c \"exec yes > /dev/null\"", null);
            // The foreground file holds a process id, and here it is the busy yes process.
            File.WriteAllText(Path.Combine(Root, "foreground"), busy.Id.ToString());
            var npu = Start("mono", "NpuServer.exe", Npu, bin);
            var service = Start("mono", "VantageService.exe addin", Output, bin);

            // The battery drains 4 mWh a second (14.4 W).
            var energy = 40000000;
            // Each tick lowers energy_now by 1000 µWh every 250 ms. That is 4000 µWh a second, and
            // 4 mWh × 3600 gives 14.4 W. The sampling test expects some rows above 10.
            var drain = new Timer(_ => File.WriteAllText(Path.Combine(Supply, "BAT0/energy_now"), (energy -= 1000).ToString()), null, 0, 250);
            WaitFor(() => Rows() >= 14, 40);
            // The extra 1.5 seconds lets a sample already in progress land before the count is
            // taken.
            Thread.Sleep(1500);
            RowsBeforeChange = Rows();
            // A sleeping process becomes the new foreground app, and the test waits up to 10
            // seconds for a row recorded after the switch.
            var other = Start("sleep", "60", null);
            File.WriteAllText(Path.Combine(Root, "foreground"), other.Id.ToString());
            WaitFor(() => Rows() > RowsBeforeChange, 10);
            // Draining stops before AC power, so energy_now is no longer rewritten during
            // training.
            drain.Dispose();

            // Bringing AC online is what the training test expects to start ac_timer. The wait
            // ends on the training end line in the log, or after 30 seconds.
            File.WriteAllText(Path.Combine(Supply, "AC/online"), "1");
            WaitFor(() => File.ReadAllText(AddinRun.Log).Contains("Train Timer_Elapsed End."), 30);
            // The NPU server prints one line per request; the NPU test expects exactly two.
            WaitFor(() => { lock (Npu) { return Npu.Count >= 2; } }, 10);
            service.StandardInput.WriteLine("BatteryAI GetVisualProcessDatas");
            WaitFor(() => { lock (Output) { return Output.Any(l => l.StartsWith("Reply: ")); } }, 10);
            lock (Output)
            {
                Visual = Output.FirstOrDefault(l => l.StartsWith("Reply: "));
            }
            // Closing standard input ends the service and then the NPU server, so their output is
            // complete before the tests read it.
            service.StandardInput.Close();
            service.WaitForExit(30000);
            npu.StandardInput.Close();
            npu.WaitForExit(5000);
        }

        public void Dispose()
        {
            // Kills the yes and sleep processes and any host that did not exit in time.
            foreach (var process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
            }
            Registry.LocalMachine.DeleteSubKeyTree(Constant.POWERPREDICT_REG_PATH, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX\DataCollection\Train", false);
            Registry.LocalMachine.DeleteSubKeyTree(Constant.POWERMODE_REG_PATH, false);
        }
    }

    /// <summary>
    /// One PowerPredictionRun is built before these tests and shared by all of them.
    /// </summary>
    public class PowerPredictionTests : IClassFixture<PowerPredictionRun>
    {
        private readonly PowerPredictionRun _run;

        public PowerPredictionTests(PowerPredictionRun run)
        {
            _run = run;
            // Points the library at the add-in's database so DataBaseHelper reads the run's rows.
            PowerPredictConfig.Instance.SetDbPath(PowerPredictionRun.Db);
        }

        [Fact]
        public void SamplingStoresRowsOnBatteryAndStartsTrainingAtTheThreshold()
        {
            var rows = DataBaseHelper.GetAllDatas(Constant.power_predict_db_name);
            Assert.True(_run.RowsBeforeChange >= 14);
            Assert.Equal("yes", rows.First()["top_ap_name"]);
            Assert.Contains(rows, r => double.Parse(r[Constant.energy_consumption_rate_key].ToString()) > 10);
            // The busy app uses one core: each sample stores about one CPU-second a second.
            var busy = rows.Select(r => JArray.Parse(r[Constant.first_key].ToString()).Single(a => (string)a["app_name"] == "yes")["cpu_usage_of_diff"]).Skip(1).Select(v => (double)v).ToList();
            Assert.All(busy, v => Assert.InRange(v, 0.5, 1.5));
            // The top-app change takes one more sample once the timer has stopped.
            Assert.Contains("ExecuteByGa begin", File.ReadAllText(AddinRun.Log));
            // The foreground switch must show up as the last stored row.
            Assert.Equal("sleep", rows.Last()["top_ap_name"]);
            using (var key = Registry.LocalMachine.OpenSubKey(Constant.POWERPREDICT_REG_PATH))
            {
                // The flag is stored as the string 1 once the row threshold has been reached.
                Assert.Equal("1", key.GetValue("l_start_training"));
            }
        }

        [Fact]
        public void AcTrainsAndStoresCoefficientsWeightsAndState()
        {
            Assert.Contains("SystemEvents_PowerModeChanged ac_timer started.", File.ReadAllText(AddinRun.Log));
            // The saved coefficient JSON must include the busy app's name.
            Assert.Contains("yes", DataBaseHelper.GetLastCoeffcientData().Single()["Coeffcient"].ToString());
            Assert.NotEmpty(DataBaseHelper.GetAllDatas(Constant.best_weight_db_name));
            Assert.NotEmpty(DataBaseHelper.GetAllDatas(Constant.all_weights_db_name));
            Assert.NotEmpty(DataBaseHelper.GetAllDatas(Constant.train_process_db_name));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CALTETIX\DataCollection\Train"))
            {
                // Training records what started it and ends in the Stop state.
                Assert.Equal("AC", key.GetValue("trigger"));
                Assert.Equal("Stop", key.GetValue("state"));
            }
            Assert.Contains("Selected Hash", File.ReadAllText(AddinRun.Log));
        }

        [Fact]
        public void PredictionWritesPredictJsonAndTheVisualDatas()
        {
            var predict = JArray.Parse(File.ReadAllText(Path.Combine(PowerPredictionRun.BatteryAI, "predict.json")));
            var busy = predict.SingleOrDefault(p => (string)p["factor"] == "yes");
            // The reply after "Reply: " is JSON whose Payload is itself a JSON string holding an
            // array, so it is parsed twice.
            var visuals = JArray.Parse((string)JObject.Parse(_run.Visual.Substring("Reply: ".Length))["Payload"]);
            // The learned share of the busy app is shown when it is above 0 (l_percent_limit); the
            // weight search may leave the app out.
            if (busy == null || (double)busy["energy_percent"] <= 0)
            {
                Assert.Empty(visuals);
                return;
            }
            var visual = visuals.Single();
            // The display name comes from appList.json, where process yes is listed as Busy App.
            Assert.Equal("Busy App", (string)visual["appName"]);
            Assert.Equal((double)busy["energy_percent"], (double)visual["energy_percent"]);
            Assert.Equal((double)busy["predict_energy_rate"], (double)visual["predict_energy_rate"]);
        }

        [Fact]
        public void NpuPathAsksTheServerAndFallsBackToTheLearnedWeights()
        {
            var log = File.ReadAllText(AddinRun.Log);
            // Exact order: the heartbeat comes before the weight update.
            Assert.Equal(new[] { "heartbeat: Success", "updateweight: Success" }, _run.Npu);
            // No OpenVINO here: the model load fails inside its try and prediction goes on.
            Assert.Contains("LoadOnnxModel Has An Exception", log);
            Assert.Contains("IsNpuAvailable end. isAvailable:False", log);
            Assert.Contains("power_all", log);
        }

        [Fact]
        public void DevModeWritesTheTrainAndPredictFiles()
        {
            var bin = Path.GetDirectoryName(typeof(PowerPredictionRun).Assembly.Location);
            // The folder that sorts last by name is checked in each case.
            var train = Directory.GetDirectories(bin, "*_train").OrderBy(d => d).Last();
            var predict = Directory.GetDirectories(bin, "*_predict").OrderBy(d => d).Last();
            Assert.NotEmpty(Directory.GetFiles(train));
            Assert.True(File.Exists(Path.Combine(predict, Constant.predict_file_name)));
        }
    }
}
