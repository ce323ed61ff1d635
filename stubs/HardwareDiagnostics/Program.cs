// Stand-in for the hardware-diagnostics command-line tool that the hardware-scan plug-in runs. It
// reports on made-up devices, as the hardware is not here, in the format the plug-in's CLIParser reads:
//   HardwareDiagnostics.exe list MODULE...       the devices and tests of the modules
//   HardwareDiagnostics.exe run MODULE,RESOURCE,DIAGNOSTICID,SHORTNAME...
//                                                runs the tests in that order, each device's as a suite,
//                                                logging the run in HKLM\SOFTWARE\CALTETIX\HardwareDiagnostics\Log
//   HardwareDiagnostics.exe rbs-list             the devices whose bad sectors can be recovered
//   HardwareDiagnostics.exe rbs-recover ID...    recovers their bad sectors
// Ctrl+C cancels (exit code 1); bad arguments exit with 2, an unknown device with 3.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

namespace HardwareDiagnostics
{
    internal static class Program
    {
        private const int StepMilliseconds = 150;

        // module, key, resource, name, UDI, then each test: diagnostic id (1 quick, 2 extended), id,
        // short name, name, result.
        private static readonly string[][] Devices =
        {
            new[] { "cpu", "CPU", "0", "Made-up CPU, 8 cores", "CPU-0001", "1", "101", "QUICK", "CPU quick test", "pass", "2", "102", "LOAD", "CPU load test", "pass" },
            new[] { "memory", "MEMORY", "0", "Made-up 8 GB DIMM", "MEM-0001", "1", "201", "QUICK", "Memory quick test", "pass", "2", "202", "PATTERN", "Memory pattern test", "pass" },
            new[] { "storage", "STORAGE", "0", "Made-up SSD 512 GB", "STO-0001", "1", "301", "SMART", "SMART status", "pass", "1", "302", "RANDOM_SEEK", "Random seek", "pass", "2", "303", "TARGETED_READ", "Targeted read", "pass" },
            new[] { "storage", "STORAGE", "1", "Made-up HDD 1 TB", "STO-0002", "1", "301", "SMART", "SMART status", "pass" },
            new[] { "battery", "BATTERY", "0", "Made-up battery 50 Wh", "BAT-0001", "1", "401", "HEALTH", "Battery health", "fail" },
            new[] { "motherboard", "MOTHERBOARD", "0", "Made-up mainboard", "MB-0001", "1", "501", "RTC", "Real-time clock", "pass" },
            new[] { "pci_express", "PCIE", "0", "Made-up PCIe root port", "PCI-0001", "1", "601", "LINK", "Link test", "pass" },
            new[] { "wireless", "WIRELESS", "0", "Made-up Wi-Fi adapter", "WL-0001", "1", "701", "RADIO", "Radio test", "pass" },
            new[] { "audio", "AUDIO", "0", "Made-up audio controller", "AUD-0001", "1", "801", "PLAYBACK", "Playback test", "pass" },
        };

        // storage resource, sectors, bad sectors, bad sectors that stay bad
        private static readonly long[][] Sectors = { new long[] { 0, 1000000, 2, 0 }, new long[] { 1, 2000000, 5, 1 } };

        private static readonly UnixSignal Interrupt = new UnixSignal(Signum.SIGINT);

        private static bool Cancelled => Interrupt.IsSet;

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "list":
                    foreach (var module in args.Skip(1).Where(m => Devices.Any(d => d[0] == m)))
                    {
                        Console.WriteLine("BeginModule|Name=" + module);
                        foreach (var d in Devices.Where(d => d[0] == module))
                        {
                            Console.WriteLine($"Resource|Id={d[2]}|Name={d[3]}|Udi={d[4]}");
                            Console.WriteLine("Property|Name=Vendor|Index=0|Value=Made-up");
                            for (var t = 5; t < d.Length; t += 5)
                            {
                                Console.WriteLine($"Test|Line={d[1]}:::{d[2]}:::{d[t]}.{d[t + 1]}.{d[t + 2]}.1|Name={d[t + 3]}|Description={d[t + 3]} of {d[3]}");
                            }
                        }

                        Console.WriteLine("EndModule|Name=" + module);
                    }

                    return 0;
                case "run":
                    return Run(args.Skip(1).Select(a => a.Split(',')).ToList());
                case "rbs-list":
                    foreach (var d in Devices.Where(d => d[0] == "storage"))
                    {
                        Console.WriteLine($"Device|Id={d[2]}|Name={d[3]}");
                    }

                    return 0;
                case "rbs-recover":
                    return Recover(args.Skip(1).ToList());
                default:
                    Console.Error.WriteLine("usage: HardwareDiagnostics.exe list MODULE... | run MODULE,RESOURCE,DIAGNOSTICID,SHORTNAME... | rbs-list | rbs-recover ID...");
                    return 2;
            }
        }

        private static int Run(List<string[]> tests)
        {
            if (tests.Any(t => t.Length != 4))
            {
                return 2;
            }

            var start = DateTime.UtcNow;
            var lines = new List<string>();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\HardwareDiagnostics\Log\" + start.ToString("yyyyMMddHHmmss")))
            {
                key.SetValue("StartDate", start.ToString("o", CultureInfo.InvariantCulture));
            }

            Action<string> print = line =>
            {
                lines.Add(line);
                Console.WriteLine(line);
            };
            var code = 0;
            foreach (var suite in tests.GroupBy(t => t[0] + "," + t[1]).Select(g => g.ToList()))
            {
                var device = Devices.FirstOrDefault(d => d[0] == suite[0][0] && d[2] == suite[0][1]);
                if (device == null)
                {
                    code = 3;
                    continue;
                }

                var failed = false;
                print($"BeginDiagSuite|Name={device[0].ToUpperInvariant()}|Resource={device[2]}|Progress=0");
                for (var i = 0; i < suite.Count && code != 1; i++)
                {
                    var t = Array.FindIndex(device, 5, f => f == suite[i][3]) - 2;
                    if (t < 5)
                    {
                        continue;
                    }

                    // The test result is only the fixed one stored in the Devices row, printed
                    // after five timed steps of StepMilliseconds each. No device is touched,
                    // unlike the tool this imitates, which runs the test on the hardware.
                    for (var progress = 0; progress <= 100; progress += 25)
                    {
                        var suiteProgress = (i * 100 + progress) / suite.Count;
                        var record = progress == 0 ? "BeginDiag" : progress == 100 ? "EndDiag" : "Diag";
                        if (Cancelled)
                        {
                            print($"EndDiag|Id={device[t + 1]}|Progress={progress}|SuiteProgress={suiteProgress}|Result=cancelled");
                            code = 1;
                            break;
                        }

                        print($"{record}|Id={device[t + 1]}|Progress={progress}|SuiteProgress={suiteProgress}" +
                              (progress == 100 ? "|Result=" + device[t + 4] : ""));
                        Thread.Sleep(StepMilliseconds);
                    }

                    failed |= device[t + 4] == "fail";
                }

                if (code == 1)
                {
                    break;
                }

                print($"EndDiagSuite|Name={device[0].ToUpperInvariant()}|Resource={device[2]}|Progress=100|" +
                      $"ResultCode={device[1]}{device[2]}-{start:HHmmss}-{(failed ? "F" : "P")}|AnyFailedTest={(failed ? "002" : "001")}");
            }

            if (code != 1)
            {
                print($"EndRun|FinalResultCode=HW-{start:yyyyMMddHHmmss}-{(lines.Any(l => l.Contains("AnyFailedTest=002")) ? "F" : "P")}");
            }

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\HardwareDiagnostics\Log\" + start.ToString("yyyyMMddHHmmss")))
            {
                key.SetValue("Lines", lines.ToArray());
            }

            return code;
        }

        private static int Recover(List<string> ids)
        {
            if (ids.Any(id => Sectors.All(s => s[0].ToString() != id)))
            {
                return 3;
            }

            Console.WriteLine("Evritra Solution Center - bad-sector recovery (stand-in)");
            Console.WriteLine("======");
            Console.WriteLine("Press Ctrl+C to stop");
            for (var n = 0; n < ids.Count; n++)
            {
                var s = Sectors.First(x => x[0].ToString() == ids[n]);
                var name = Devices.First(d => d[0] == "storage" && d[2] == ids[n])[3];
                Console.WriteLine($"BeginRecover|Device={n}|Name={name}|Progress=0");
                // No disk is read. Each step sleeps StepMilliseconds and prints counts scaled from
                // the fixed Sectors row: for resource 1 at progress 50, ReadSectors is
                // 2000000*50/100 = 1000000 and BadSectors is 5*50/100 = 2. Each device ends with
                // Result=pass unless cancelled.
                for (var progress = 25; progress <= 100; progress += 25)
                {
                    Thread.Sleep(StepMilliseconds);
                    var record = Cancelled ? "EndRecover" : progress == 100 ? "EndRecover" : "Recover";
                    var result = Cancelled ? "|Result=cancelled" : progress == 100 ? "|Result=pass" : "";
                    Console.WriteLine($"{record}|Device={n}|Progress={progress}|TimeSpent={TimeSpan.FromMilliseconds(progress / 25 * StepMilliseconds):hh\\:mm\\:ss\\.ff}|" +
                                      $"ReadSectors={s[1] * progress / 100}|BadSectors={s[2] * progress / 100}|NonFixedSectors={s[3] * progress / 100}{result}");
                    if (Cancelled)
                    {
                        return 1;
                    }
                }
            }

            return 0;
        }
    }
}
