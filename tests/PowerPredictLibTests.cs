/*
 * Unit tests for the power-prediction library, each working on a new SQLite file. They cover
 * reading configuration from the registry and creating tables, storing and reading samples,
 * per-column coefficients, the regression, the weight search's keys, app-name conversion,
 * filtering of low samples and the weighted merge of recent samples. Each expected number is
 * traced from the small data set its test builds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataCollection.Helper;
using Microsoft.Win32;
using PowerPredictLib;
using PowerPredictLib.Helper;
using PowerPredictLib.Train;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PowerPredictLib on a database file of its own.
    /// </summary>
    public class PowerPredictLibTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the new GUID gives each test a database
        /// file of its own.
        /// </summary>
        private readonly string Db = Path.Combine(Path.GetTempPath(), "powerpredict", System.Guid.NewGuid() + ".db");

        public PowerPredictLibTests()
        {
            // The configuration instance is shared, so it must be pointed at this test's file
            // before any helper or Entry call opens the database.
            PowerPredictConfig.Instance.SetDbPath(Db);
        }

        [Fact]
        public void InitReadsItsConfigurationAndCreatesTheTables()
        {
            // The value is written before Init, which must read it into the configuration.
            using (var key = Registry.LocalMachine.CreateSubKey(Constant.POWERPREDICT_REG_PATH))
            {
                key.SetValue("l_polling_duration_time", 123);
            }

            Entry.Instance.Init();

            Assert.Equal(123, PowerPredictConfig.Instance.l_polling_duration_time);
            var tables = DbHelper.Instance.ExecuteSqlWithQuery2(Db, "SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => r["name"].ToString());
            // Subset is used because the database may hold tables besides the five checked.
            Assert.Subset(new HashSet<string>(tables), new HashSet<string> { Constant.power_predict_db_name, Constant.best_weight_db_name,
                Constant.all_weights_db_name, Constant.coeffcient_db_name, Constant.train_process_db_name });
        }

        [Fact]
        public void SamplesRoundTripThroughTheDatabase()
        {
            DataBaseHelper.CreateTable();
            // Keys carry the "@" of SQL parameter names; every column gets the string 1.5, except
            // two runtime columns set to 10 and 20.
            var sample = Constant.colums.ToDictionary(c => "@" + c, c => (object)"1.5");
            sample[Constant.win_estimated_runtime_end_key] = "10";
            sample[Constant.ap_estimated_runtime_end_key] = "20";

            DataBaseHelper.InsertDataToPredictDb(sample);
            DataBaseHelper.InsertDataToPredictDb(sample);

            // After two inserts into a new file the count is 2 and the last ID is 2, so IDs start
            // at 1.
            Assert.Equal(2, DataBaseHelper.GetDataCount());
            Assert.Equal(2, DataBaseHelper.GetLastDataId());
            var stored = DataBaseHelper.GetAllDatas(Constant.power_predict_db_name).Last();
            Assert.Equal("1.5", stored[Constant.energy_consumption_rate_key]);
            Assert.Equal("20", stored[Constant.ap_estimated_runtime_end_key]);
        }

        [Fact]
        public void CoefficientScalesEachColumnByItsPercentileAndIsSaved()
        {
            DataBaseHelper.CreateTable();
            // Five rows with cpu values 0, 10, 20, 30 and 40 and idle always 0, each with an
            // energy rate of 5.
            var datas = new[] { 0, 10, 20, 30, 40 }.Select((v, i) => new Dictionary<string, object>
            {
                ["ID"] = i, [Constant.top_ap_name_key] = "app", [Constant.energy_consumption_rate_key] = 5, ["cpu"] = v, ["idle"] = 0,
            }).ToList();

            // The 5 passed here is stored as LastDataCount in the saved coefficient row.
            LearnigProcess.RefreshCoeffcientDict(datas, 5);

            // The 80th percentile of the positive values 10..40 is 34: 1.5 / 34, truncated to six places.
            Assert.Equal(new[] { "cpu", "idle" }, LearnigProcess.coeffcientList.Select(c => c.app_name));
            Assert.Equal(0.044117, LearnigProcess.coeffcientList[0].coeffcient);
            // idle has no positive value to take a percentile of, and its coefficient is 0.
            Assert.Equal(0, LearnigProcess.coeffcientList[1].coeffcient);
            var saved = DataBaseHelper.GetLastCoeffcientData().Single();
            Assert.Equal("5", saved["LastDataCount"]);
            Assert.Contains("0.044117", saved["Coeffcient"].ToString());
        }

        [Fact]
        public void RidgeRegressionRecoversALinearRule()
        {
            // y = 2 + 3 x1 - x2
            var data = new[] { new[] { 1.0, 0, 5 }, new[] { 2.0, 1, 7 }, new[] { 0.0, 3, -1 }, new[] { 4.0, 2, 12 }, new[] { 3.0, 5, 6 } };

            var headers = new List<string> { "x1", "x2", Constant.energy_consumption_rate_key };
            // The same rows serve as training and test data. Because y is exactly linear, R² is 1
            // and MAE is 0, and the weights come back as Constant followed by the header columns.
            var (r2, mae, weights) = LearnigProcess.ExaminLinearRegressionL24(data, data, headers, 0);

            Assert.Equal(1, r2, 6);
            Assert.Equal(0, mae, 6);
            Assert.Equal(new[] { "Constant", "x1", "x2" }, weights.Select(w => w.Keys.Single()));
            Assert.Equal(new[] { 2.0, 3, -1 }, weights.Select(w => w.Values.Single()));

            // Two equal columns and no ridge term: XᵀX can't be inverted.
            var singular = data.Select(r => new[] { r[0], r[0], r[2] }).ToArray();
            // A failed fit is reported as -1 for both R² and MAE.
            var (failedR2, failedMae, _) = LearnigProcess.ExaminLinearRegressionL24(singular, singular, headers, 0);
            Assert.Equal(-1, failedR2);
            Assert.Equal(-1, failedMae);
        }

        [Fact]
        public void WeightSearchKeysASetByItsNamesAndScoresEveryAction()
        {
            // Eight rows whose rate is 1 + 2a + b, where b is i mod 3.
            var rows = Enumerable.Range(0, 8).Select(i => new Dictionary<string, double>
            {
                ["index"] = i, ["a"] = i, ["b"] = i % 3, [Constant.energy_consumption_rate_key] = 1 + 2 * i + i % 3,
            }).ToList();

            // The same columns give the same key whatever the values, and the key the search gives the set.
            var header = LearnigProcess.GetCurrentHeader(rows);
            Assert.Equal(header.Keys, LearnigProcess.GetCurrentHeader(rows.AsEnumerable().Reverse().ToList()).Keys);
            // Asking GetCombinations2 for the set's own key returns that same key.
            Assert.Equal(header.Keys, Reinforcement.GetCombinations2(header, header.Keys.Single(), 2).Keys);

            // Dropping from a one-measurement set has no subset to score; the sets after it are still scored.
            var sets = new Dictionary<string, List<string>> { ["one"] = new List<string> { "a" }, ["two"] = new List<string> { "a", "b" } };
            var learned = new List<LearningInformation>();
            Reinforcement.DecrIncParameters(rows, rows, -1, sets, sets, learned, new NextActionInformation { Lambda = 0.01 }, 1);
            // Both sets are recorded, in the order of the dictionary.
            Assert.Equal(new[] { "one", "two" }, learned.Select(l => l.Hash));
        }

        [Fact]
        public void SpecialAppNamesBecomeValidVariableNames()
        {
            Assert.Equal("Microsoft_Teams", SpecailAppNameConverter.Instance.ConvertToValidVariableName("Microsoft Teams"));
            // A space becomes an underscore, a leading digit gets an underscore prefix, and a dot
            // becomes an underscore; null passes through unchanged.
            Assert.Equal("_7zip_exe", SpecailAppNameConverter.Instance.ConvertToValidVariableName("7zip.exe"));
            Assert.Null(SpecailAppNameConverter.Instance.ConvertToValidVariableName(null));
        }

        [Fact]
        public void TrainingDropsSamplesBelowTheFifthPercentile()
        {
            var datas = Enumerable.Range(1, 20).Select(v => new Dictionary<string, object> { [Constant.energy_consumption_rate_key] = v }).ToList();

            // FilterRawDatas removes samples from the list it is given rather than returning a new
            // one.
            LearnigProcess.FilterRawDatas(datas);

            // The 5th percentile of 1..20 is 1.95: only the sample at 1 goes.
            Assert.Equal(Enumerable.Range(2, 19), datas.Select(d => (int)d[Constant.energy_consumption_rate_key]));
        }

        [Fact]
        public void PredictionWeighsTheLastThreeSamplesHalfThreeTenthsAndOneFifth()
        {
            DataBaseHelper.CreateTable();
            // Inserted oldest first, so cpu 10 is the newest sample.
            foreach (var cpu in new[] { 30, 20, 10 })
            {
                var sample = Constant.colums.ToDictionary(c => "@" + c, c => (object)"0");
                // Both app columns hold the same one-app JSON list, with the cpu value varying per
                // sample.
                sample["@" + Constant.first_key] = sample["@" + Constant.second_key] = $"[{{\"app_name\":\"app\",\"cpu_usage_of_diff\":{cpu},\"is_app\":true}}]";
                sample["@" + Constant.win_estimated_runtime_end_key] = sample["@" + Constant.ap_estimated_runtime_end_key] = "0";
                DataBaseHelper.InsertDataToPredictDb(sample);
            }

            // Newest first: 10 * 0.5 + 20 * 0.3 + 30 * 0.2.
            Assert.Equal(17, AIPredict.GetMergePredictDatas().Single(a => a.app_name == "app").cpu_usage_of_diff, 6);
        }
    }
}
