/*
 * Tests for the SmartCharge helpers, run against the real machine registry, a local SQLite table
 * and short-lived child processes. Client tests register a child process that stays alive until
 * its input is closed, serve its endpoint with an in-process RpcServer that records each request,
 * and later stop both. The user-mode tests write the SmartCharge userMode keys and check what the
 * helpers read back or send to a client. The profile tests build three weeks of half-hour network
 * records and push them through the NetworkHelper stages, while shared config values they change
 * are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using SmartChargePlus.Helper;
using SmartChargePlus.NetworkAnalyze;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SmartChargePlus helpers, driven as the add-in drives them.
    /// </summary>
    public class SmartChargePlusTests
    {
        private const string UserModePath = @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\userMode";

        /// <summary>
        /// Returns null when the key is absent as well as when the value is, so an assertion
        /// against a missing key fails as a null mismatch rather than throwing.
        /// </summary>
        private static object Read(string path, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>
        /// Stored as a DWord so that it reads back as an int; the Apply test shows that 0 keeps the
        /// dialog request from being sent and 1 lets it through.
        /// </summary>
        private static void SetOpen(int open)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent"))
            {
                key.SetValue("SmartChargeOpen", open, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// A client process with an endpoint served here; the requests it gets are collected.
        /// </summary>
        private static (Process, RpcServer, string) StartClient(List<string> requests)
        {
            // A fresh GUID per call keeps two clients started in the same test from sharing an
            // endpoint.
            var endpoint = Guid.NewGuid().ToString();
            var server = new RpcServer(endpoint);
            server.Start((string request, out string response, uint pid) =>
            {
                // The list is shared between the handler and the test, so adds are locked.
                lock (requests) requests.Add(request);
                // Every request gets the same reply, and the hello test looks for "shown" in the
                // text SendRequest returns.
                response = new Response { Payload = "shown" }.ToJson();
                return true;
            });
            // cat with redirected input stays alive until that input is closed, which gives the
            // helper a real pid to watch for exit.
            var process = Process.Start(new ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardInput = true });
            ClientHelper.AddConnectedClient(process.Id, endpoint);
            return (process, server, endpoint);
        }

        /// <summary>
        /// The server is stopped first, then cat's input is closed so it exits, and the helper gets
        /// up to 5 s (50 polls of 100 ms) to notice that no client is left.
        /// </summary>
        private static void StopClient(Process process, RpcServer server)
        {
            server.Stop();
            process.StandardInput.Close();
            process.WaitForExit();
            for (int i = 0; i < 50 && !ClientHelper.AllClientsExited(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void ClientGetsRequestsAndIsDroppedOnExitOrLostEndpoint()
        {
            var requests = new List<string>();
            var (process, server, _) = StartClient(requests);
            Assert.False(ClientHelper.AllClientsExited());
            Assert.Contains("shown", ClientHelper.SendRequest("{\"Command\":\"Hello\"}"));
            Assert.Equal(new[] { "{\"Command\":\"Hello\"}" }, requests);
            StopClient(process, server);
            Assert.True(ClientHelper.AllClientsExited());

            (process, server, _) = StartClient(requests);
            server.Stop();
            Assert.Null(ClientHelper.SendRequestAsync("{}").Result);
            Assert.True(ClientHelper.AllClientsExited());
            StopClient(process, server);
        }

        [Fact]
        public void CalenderServiceStartsFromTheLibraryFolderWhenNoClientRuns()
        {
            // The DataProvider stands in for the service; its log, named by the program, holds its pid.
            var exe = Path.Combine(Path.GetDirectoryName(typeof(ClientHelper).Assembly.Location), "CalenderService.exe");
            // Overwriting is allowed so a copy left by an earlier run does not make File.Copy
            // throw.
            File.Copy(Path.Combine(Path.GetDirectoryName(exe), "DataProvider.exe"), exe, true);
            var log = Path.Combine(Path.GetTempPath(), "CALTETIX", "Logs", "CalenderService.exe.log");
            ClientHelper.LaunchCalenderService((int)Win32Helper.WTSGetActiveConsoleSessionId());
            // Waits up to 10 s (100 polls of 100 ms) for the started program to write its log.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            // The first bracketed number in the log is taken as the pid and killed so the started
            // process does not outlive the test.
            Process.GetProcessById(int.Parse(Regex.Match(File.ReadAllText(log), @"\[(\d+)\]").Groups[1].Value)).Kill();
        }

        [Fact]
        public void UserModeWritesWhatTheAddinReadsAndApplyAsksForTheDialog()
        {
            // In the weeks array each 3 becomes 2 once MoreFullCharge is chosen, while the 0, 4
            // and 2 entries stay; the userMode value 2 is what that choice writes.
            UserModeHelper.SetUserModeWeeks("[0,3,3,4,2,2,0]");
            UserModeHelper.ChoiceChangeUserMode(UserMode.MoreFullCharge);
            Assert.Equal(2, Read(UserModePath, "userMode"));
            Assert.Equal("[0,2,2,4,2,2,0]", Read(UserModePath, "weeks"));
            UserModeHelper.SetUserMode(UserMode.AllFullCharge);
            // The recommend value 3 is the same number the profile test reads as userMode for
            // LessFullCharge, and the stored timer carries today's date.
            UserModeHelper.SetUserModeTimer(UserMode.LessFullCharge, 2);
            Assert.Equal(3, Read(UserModePath, "recommend"));
            Assert.Equal(DateTime.Now.Date, JsonConvert.DeserializeObject<UserModeTimer>((string)Read(UserModePath, "userModeTimer")).timer);

            var requests = new List<string>();
            var (process, server, _) = StartClient(requests);
            try
            {
                // A timer eight days old with dialog type 2 is written straight to the registry,
                // so whether a request goes out depends only on SmartChargeOpen.
                var timer = new UserModeTimer { timer = DateTime.Now.Date.AddDays(-8), dialogType = 2 };
                RegistryHelperEx.SetMachineSmartChargeItemValEx("userMode", "userModeTimer", JsonConvert.SerializeObject(timer), RegistryValueKind.String);
                SetOpen(0);
                UserModeHelper.Apply();
                Assert.Empty(requests);
                SetOpen(1);
                UserModeHelper.Apply();
                var request = JsonConvert.DeserializeObject<Request>(Assert.Single(requests));
                // Dialog type 2 turns into the command SmartCharge2 with the type repeated as the
                // payload.
                Assert.Equal(("SmartCharge2", "2"), (request.Command, request.Payload));
            }
            finally
            {
                StopClient(process, server);
            }
        }

        /// <summary>
        /// Each stage fills or reclassifies the same results list in place, and the life scene
        /// judged partway through is stored on the config singleton that the remaining stages and
        /// the tests share.
        /// </summary>
        private static List<NetworkResultMax> Profile(List<NetworkData> records, DateTime first)
        {
            var results = new List<NetworkResultMax>();
            NetworkHelper.MakeDataMaxNew(records, results, first);
            NetworkHelper.FillingMaxNew(results);
            NetworkHelper.TramsformMaxNew(records, results, StepType.Day, first, false);
            ObjectManager.GeSmartchargeConfigInstance().lifeScene = NetworkHelper.JudgeLifeScene(results);
            NetworkHelper.DivideDayAndNightMaxNew(results);
            NetworkHelper.DivideBaseAndOutdoorMaxNew(results);
            return results;
        }

        /// <summary>
        /// Three weeks: home from 19:00 to 03:30, the office on weekdays from 9 to 18 with a gap
        /// from 12 to 14 (filled), both on mains power unless acOffice is 0.
        /// </summary>
        private static List<NetworkData> MadeRecords(DateTime first, int acOffice)
        {
            // Records stop before today, so a first date 21 days back yields 21 days of data.
            var records = new List<NetworkData>();
            for (var day = first; day < DateTime.Now.Date; day = day.AddDays(1))
            {
                // Slots run from 09:00 to 03:00 the next morning, since 27.5 hours is 03:30 and is
                // excluded.
                for (var t = day.AddHours(9); t < day.AddHours(27.5); t = t.AddMinutes(30))
                {
                    bool office = day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday && t < day.AddHours(18);
                    // On a weekday the office gets 09:00–11:30 and 14:00–17:30, which leaves 12:00
                    // to 13:30 as a four-slot gap; home gets 19:00–03:00 every day, and nothing is
                    // recorded from 18:00 to 18:30.
                    if ((office && (t.Hour < 12 || t.Hour >= 14)) || t >= day.AddHours(19))
                    {
                        records.Add(new NetworkData { netId = office ? 2 : 1, recordDate = t, hour = t.Hour, half = t.Minute / 30, ac = office ? acOffice : 1 });
                    }
                }
            }
            return records;
        }

        [Fact]
        public void NetworkProfileWritesTimesModeAndUsage()
        {
            var first = DateTime.Now.Date.AddDays(-21);
            NetWorkSqlLite.Db.InsertAll(MadeRecords(first, 1));
            // The made records go through the database and are read back in date order, keeping
            // only net ids below 3.
            var records = NetWorkSqlLite.Db.Table<NetworkData>().Where(v => v.recordDate >= first && v.netId < 3).OrderBy(v => v.recordDate).ToList();
            var results = Profile(records, first);
            bool isMove = NetworkHelper.FindWorkAndMoveDataMaxNew(results);
            var mode = NetworkHelper.InferTemporaryModeMax(results, isMove);
            NetworkHelper.SetWorkAndHomeTime(results[0].workTime, results[0].homeTime, results);
            var days = records.Select(v => v.recordDate.Date).Distinct().ToList();
            // Every recorded day is tagged with the single inferred mode before the week count is
            // checked.
            bool enough = NetworkHelper.IsTemporaryModeEnoughWeeks(days.Select(v => new TemporaryUserMode { inferDate = v, userMode = mode }).ToList());
            NetworkHelper.InferUserModleMax(Enumerable.Repeat(mode, 7).ToList(), enough);

            Assert.Equal(UserMode.LessFullCharge, mode);
            // The helper reports these times as hour:minute with no zero padding.
            Assert.Equal("{\"workTime\":\"9:0\",\"homeTime\":\"20:0\"}", SmartChargeHelper.GetActiveTime());
            Assert.Equal(3, Read(UserModePath, "userMode"));
            Assert.Equal(0, Read(UserModePath, "lowUsage"));
        }

        [Fact]
        public void ProfileRulesOnMadeRecords()
        {
            var first = DateTime.Now.Date.AddDays(-21);
            // Day scene; the home is a night base, the office a day base, its 4-slot gap filled.
            var results = Profile(MadeRecords(first, 1), first);
            var home = results.Single(v => v.netId == 1);
            var office = results.Single(v => v.netId == 2);
            Assert.Equal(LifeScene.DayMain, ObjectManager.GeSmartchargeConfigInstance().lifeScene);
            Assert.Equal((false, true, true, true), (home.dayType, home.baseType, office.dayType, office.baseType));
            // At two slots an hour, index 24 is 12:00, the first slot of the office gap.
            Assert.All(office.dayDatas.Where(v => v.times.Sum() > 0), v => Assert.Equal(1, v.times[24]));

            // A gap is filled up to the configured time in total hours: 5400 s is 3 slots.
            var config = ObjectManager.GeSmartchargeConfigInstance();
            // The office gap is 4 slots, which is more than 3, so 12:00 stays empty; finally puts
            // back 10800 s, six slots, for the other tests.
            config.c_fill_free_space = 5400;
            try
            {
                Assert.All(Profile(MadeRecords(first, 1), first).Single(v => v.netId == 2).dayDatas.Where(v => v.times.Sum() > 0), v => Assert.Equal(0, v.times[24]));
            }
            finally
            {
                config.c_fill_free_space = 10800;
            }

            // The office on battery is outdoor: leaving home for it is a move.
            results = Profile(MadeRecords(first, 0), first);
            Assert.False(results.Single(v => v.netId == 2).baseType);
            // Base activity ends at slot 16 and outside activity starts at 19, giving one move
            // from 16 to 19.
            Assert.Equal(new[] { 16, 19 }, NetworkHelper.FindMoveCountPoint(
                Enumerable.Range(0, 24).Select(i => i >= 14 && i <= 16 ? 1.0 : 0).ToArray(),
                Enumerable.Range(0, 24).Select(i => i >= 19 ? 1.0 : 0).ToArray()).SelectMany(v => new[] { v.startIndex, v.endIndex }));
            // A later base run with no outside slot after it is no move.
            Assert.Equal(new[] { 2, 4 }, NetworkHelper.FindMoveCountPoint(
                Enumerable.Range(0, 24).Select(i => i == 2 || i == 6 ? 1.0 : 0).ToArray(),
                Enumerable.Range(0, 24).Select(i => i == 4 ? 1.0 : 0).ToArray()).SelectMany(v => new[] { v.startIndex, v.endIndex }));

            // A move whose weight is below the evening count leaves the home time unfound and
            // still finds the work time.
            var date = DateTime.Now.Date;
            // One day with a base run at slots 14–16 and outside activity from 19 to 29;
            // staticCountArray[14] is set to 2 on the base network.
            var baseRow = new DayDataMax { recordDate = date, attenutionCount = 5 };
            var outRow = new DayDataMax { recordDate = date };
            for (int i = 14; i <= 16; i++) baseRow.times[i] = 1;
            for (int i = 19; i < 30; i++) outRow.times[i] = 1;
            var dayBase = new NetworkResultMax { netId = 1, dayType = true, baseType = true, dayDatas = { baseRow } };
            dayBase.staticCountArray[14] = 2;
            results = new List<NetworkResultMax> { dayBase, new NetworkResultMax { netId = 2, dayDatas = { outRow } } };
            // A decision count of 1000 is far above the move's weight; finally restores it to 1.0
            // because the config object is shared.
            config.c_evening_activities_decision_count = 1000;
            try
            {
                Assert.True(NetworkHelper.FindWorkAndMoveDataMaxNew(results));
                // The expected work time 7.0 is slot 14 at two slots an hour, and -1 marks the
                // home time as not found.
                Assert.Equal((7.0, -1.0), (results[0].workTime, results[0].homeTime));
                // The same in the night scene: the base is a night network, the outside a day one.
                results.ForEach(v => (v.reverse, v.dayType) = (true, !v.dayType));
                Assert.True(NetworkHelper.FindWorkAndMoveDataMaxNew(results));
                Assert.Equal((7.0, -1.0), (results[0].workTime, results[0].homeTime));
            }
            finally
            {
                config.c_evening_activities_decision_count = 1.0;
            }
        }
    }
}
