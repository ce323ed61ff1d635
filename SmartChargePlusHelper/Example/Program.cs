/*
 * Runs as either a demo driver or, given the arguments client and an endpoint, a child that serves
 * that endpoint until its standard input ends. As driver it starts a copy of itself as the client,
 * waits for the client's socket file and registers the child with ClientHelper. It then writes
 * user-mode registry values and runs Apply twice. Next it seeds three weeks of network records
 * into the shared SQLite database and runs the NetworkHelper steps in a fixed order. Finally it
 * closes the child's input and polls until the child is reported gone.
 */
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json;
using SmartChargePlus.Helper;
using SmartChargePlus.NetworkAnalyze;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// `SmartChargePlusExample` runs the three jobs; `SmartChargePlusExample client ENDPOINT` is the
// user-session client: it serves ENDPOINT, prints each request, and exits when its input ends.
static class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "client")
        {
            new RpcServer(args[1]).Start((string request, out string response, uint pid) =>
            {
                Console.WriteLine("client got: " + request);
                response = new Response { Payload = "shown" }.ToJson();
                return true;
            });
            // Blocks until the parent closes this process's standard input, which keeps the server
            // running for the whole demo.
            Console.In.ReadToEnd();
            return;
        }

        // 1. A client registers and gets a request.
        var endpoint = Guid.NewGuid().ToString();
        // UseShellExecute must be false for standard input to be redirected. The parent keeps that
        // stream so that closing it later ends the child. The assembly path is quoted so a path
        // with spaces stays one argument.
        var client = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" client {endpoint}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
        });
        while (!File.Exists(Path.Combine(Path.GetTempPath(), "rpc-" + endpoint + ".sock"))) Thread.Sleep(50);
        ClientHelper.AddConnectedClient(client.Id, endpoint);
        Console.WriteLine("registered, all exited: " + ClientHelper.AllClientsExited());
        Console.WriteLine("reply: " + ClientHelper.SendRequest(JsonConvert.SerializeObject(new Request { Contract = "SmartChargePlus", Command = "Hello" })));

        // 2. User mode: the writes, then Apply with a timer eight days old, SmartCharge on and off.
        UserModeHelper.SetUserMode(UserMode.AllFullCharge);
        UserModeHelper.SetUserModeWeeks(JsonConvert.SerializeObject(Enumerable.Repeat(UserMode.MoreFullCharge, 7)));
        UserModeHelper.ChoiceChangeUserMode(UserMode.LessFullCharge);
        PrintUserMode();
        UserModeHelper.ChoiceUnChangeUserMode(UserMode.MoreFullCharge);
        UserModeHelper.SetUserModeTimer(UserMode.AllClimping, 3);
        PrintUserMode();
        // The timer is dated eight days before today and is written as JSON straight into the
        // user-mode key, so both Apply calls below see an old timer.
        var timer = new UserModeTimer { timer = DateTime.Now.Date.AddDays(-8), dialogType = 3 };
        RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, JsonConvert.SerializeObject(timer), RegistryValueKind.String);
        // The value is written before each call, so Apply runs once with SmartChargeOpen set to 1
        // and then with 0.
        foreach (var open in new[] { 1, 0 })
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent"))
            {
                key.SetValue("SmartChargeOpen", open, RegistryValueKind.DWord);
            }
            Console.WriteLine($"Apply with SmartChargeOpen={open}");
            UserModeHelper.Apply();
        }

        // 3. Network profile from three weeks of made records: home (101) from 19:00 to 03:30,
        // office (102) on weekdays from 9 to 18, both on mains power. Those of an earlier run go first.
        NetWorkSqlLite.Db.Table<NetworkData>().Delete(v => v.netId == 101 || v.netId == 102);
        var first = DateTime.Now.Date.AddDays(-21);
        for (var day = first; day < DateTime.Now.Date; day = day.AddDays(1))
        {
            // Makes half-hour slots from 09:00 up to but not including 03:30 the next morning, so
            // the last slot is 03:00 on the following date.
            for (var t = day.AddHours(9); t < day.AddHours(27.5); t = t.AddMinutes(30))
            {
                // Each weekday gets 18 office slots, 09:00 to 17:30. Every day gets 17 home slots,
                // 19:00 to 03:00. The 18:00 and 18:30 slots and weekend daytime are skipped.
                bool office = day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday && t < day.AddHours(18);
                if (office || t >= day.AddHours(19))
                {
                    // hour and half name the slot: 19:30 gives hour 19 and half 1, while 01:00
                    // gives hour 1 and half 0 with recordDate on the next date.
                    NetWorkSqlLite.Db.Insert(new NetworkData { netId = office ? 102 : 101, recordDate = t, hour = t.Hour, half = t.Minute / 30, ac = 1 });
                }
            }
        }
        // Any other records with netId above 100 since the first day are included too. The list is
        // sorted by time.
        var records = NetWorkSqlLite.Db.Table<NetworkData>().Where(v => v.recordDate >= first && v.netId > 100).OrderBy(v => v.recordDate).ToList();
        NetWorkSqlLite.currentWeek = first.ToString("yyyy-MM-dd");
        var results = new List<NetworkResultMax>();
        // These stages all read and fill the same results list and run in this order, with the
        // scene kept on the shared config instance.
        NetworkHelper.MakeDataMaxNew(records, results, first);
        NetworkHelper.FillingMaxNew(results);
        NetworkHelper.TramsformMaxNew(records, results, StepType.Day, first, false);
        NetworkHelper.CalculateWeekAppearRate(results);
        ObjectManager.GeSmartchargeConfigInstance().lifeScene = NetworkHelper.JudgeLifeScene(results);
        NetworkHelper.DivideDayAndNightMaxNew(results);
        NetworkHelper.DivideBaseAndOutdoorMaxNew(results);
        bool isMove = NetworkHelper.FindWorkAndMoveDataMaxNew(results);
        var mode = NetworkHelper.InferTemporaryModeMax(results, isMove);
        // Takes the work and home times from the first result, so the steps above must have
        // produced at least one.
        NetworkHelper.SetWorkAndHomeTime(results[0].workTime, results[0].homeTime, results);
        Console.WriteLine($"records {records.Count}, scene {ObjectManager.GeSmartchargeConfigInstance().lifeScene}, move {isMove}, mode {mode}");
        foreach (var result in results)
        {
            Console.WriteLine($"network {result.netId}: {(result.dayType ? "day" : "night")}, {(result.baseType ? "base" : "outdoor")}, mean time {result.meanTime:F1}");
        }
        // Home slots run past midnight, so the distinct dates run from the first day through
        // today, 22 dates. Skip keeps the last seven, or all of them if there are fewer.
        var days = records.Select(v => v.recordDate.Date).Distinct().ToList();
        var weekModes = NetworkHelper.HandleUserModeWeekMax(days.Skip(days.Count - 7).Select(v => new TemporaryUserModeOfWeek { inferDate = v, userMode = mode }).ToList());
        bool enough = NetworkHelper.IsTemporaryModeEnoughWeeks(days.Select(v => new TemporaryUserMode { inferDate = v, recodeDate = v, userMode = mode }).ToList());
        NetworkHelper.InferUserModleMax(weekModes, enough);
        Console.WriteLine("active time: " + SmartChargeHelper.GetActiveTime());
        PrintUserMode();

        // 1. The client's process exits and is dropped.
        client.StandardInput.Close();
        client.WaitForExit();
        // Polls at most 50 times, 100 ms apart, which gives ClientHelper about five seconds to
        // notice the exit.
        for (int i = 0; i < 50 && !ClientHelper.AllClientsExited(); i++) Thread.Sleep(100);
        Console.WriteLine("client exited, all exited: " + ClientHelper.AllClientsExited());
    }

    /// <summary>
    /// Prints each name=value pair under the user-mode key. OpenSubKey returns null for a missing
    /// key, so the key must already exist.
    /// </summary>
    static void PrintUserMode()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(Constant.SMARTCHARGE_PATH + "\\" + Constant.USER_MODE))
        {
            Console.WriteLine(string.Join(", ", key.GetValueNames().Select(v => $"{v}={key.GetValue(v)}")));
        }
    }
}
