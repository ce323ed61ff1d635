/*
 * Tests for the start-menu scanner, run against the user's registry, the user's Start Menu folder
 * and a per-test package folder. The constructor names the settings package whose LocalState
 * folder receives the scanner's JSON output, and Dispose removes the registry trees and folders
 * the tests write, so each test starts from empty startup lists. The full scan runs the service
 * executable under mono and waits for both output files, and the other tests call the scanner
 * classes directly, reaching private members through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using StartMenuScanner.StoreScanner;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The start-menu scanner, started as the service stand-in starts it.
    /// </summary>
    public class StartMenuScannerTests : IDisposable
    {
        /// <summary>
        /// The package folder name here matches the part of the LESAppUserModelId value before the
        /// "!".
        /// </summary>
        private static readonly string BatteryAI = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                                   "/Packages/PCSettings_tst/LocalState/NECPCSettingsData/BatteryAI";
        private static readonly string Programs = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft/Windows/Start Menu/Programs";
        private static readonly string Apps = Path.Combine(Path.GetTempPath(), "scanner-apps");
        private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public StartMenuScannerTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\NECPC Settings"))
            {
                // The package id set here points the scanner at the PCSettings_tst package, whose
                // BatteryAI folder the tests read.
                key.SetValue("LESAppUserModelId", "PCSettings_tst!App");
            }
            Directory.CreateDirectory(BatteryAI);
        }

        public void Dispose()
        {
            // xUnit disposes each test's instance, and passing false keeps a missing key from
            // throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Wow6432Node", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer", false);
            foreach (var folder in new[] { BatteryAI, Programs, Apps })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Arguments alternate name and value; Registry.SetValue picks the kind from the value's
        /// type, so byte arrays are stored as binary and strings as strings.
        /// </summary>
        private static void SetValues(RegistryKey hive, string path, params object[] namesAndValues)
        {
            using (var key = hive.CreateSubKey(path))
            {
                for (var i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        /// <summary>
        /// A .lnk holding its target as LinkInfo's local base path.
        /// </summary>
        private static void WriteLnk(string path, string target)
        {
            // The header is 0x4C bytes with its own size in the first four bytes and the flag bits
            // at offset 0x14.
            var header = new byte[0x4C];
            BitConverter.GetBytes(0x4C).CopyTo(header, 0);
            BitConverter.GetBytes(0x2 | 0x80).CopyTo(header, 0x14);
            // The target is followed by two NULs; the last field points at the second one, so the
            // path after it is empty.
            var baseBytes = Encoding.Default.GetBytes(target + "\0\0");
            var info = new byte[0x1C + baseBytes.Length];
            // Seven four-byte fields fill the 0x1C-byte header of the info block, and the target
            // starts right after them.
            var fields = new[] { info.Length, 0x1C, 1, 0, 0x1C, 0, 0x1C + baseBytes.Length - 1 };
            for (var i = 0; i < fields.Length; i++)
            {
                BitConverter.GetBytes(fields[i]).CopyTo(info, i * 4);
            }
            baseBytes.CopyTo(info, 0x1C);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, header.Concat(info).ToArray());
        }

        [Fact]
        public void ScanWritesStartupAppsAndAppListWithIcons()
        {
            // Chat's path is quoted and has arguments, Sync's approval bytes begin with 3 rather
            // than 2, and Script is a .cmd file.
            SetValues(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run",
                "Chat", "\"C:\\Apps\\Chat\\chat.exe\" --minimized", "Sync", @"C:\Apps\sync.exe", "Script", @"C:\Apps\run.cmd");
            SetValues(Registry.CurrentUser, Explorer + "Run",
                "Chat", new byte[] { 2, 0, 0 }, "Sync", new byte[] { 3, 0, 0 }, "Script", new byte[] { 2, 0, 0 });
            SetValues(Registry.LocalMachine, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce", "Updater", @"C:\Apps\updater.exe /once");
            SetValues(Registry.LocalMachine, Explorer + "Run32", "Updater", new byte[] { 6, 0, 0 });
            Directory.CreateDirectory(Apps);
            // The test assembly is copied in as editor.exe, so the shortcut points at a real file
            // whose icon the scan can write.
            File.Copy(typeof(StartMenuScannerTests).Assembly.Location, Path.Combine(Apps, "editor.exe"));
            WriteLnk(Path.Combine(Programs, "Tools", "Editor.lnk"), Path.Combine(Apps, "editor.exe"));
            Directory.CreateDirectory(Programs);
            // An internet shortcut sits beside the .lnk; the app list is expected to hold only the
            // editor.
            File.WriteAllText(Path.Combine(Programs, "Site.url"), "[InternetShortcut]\nURL=https://example.invalid/\n");

            // The service is started with "scan" from the test output folder; closing its input at
            // the end is expected to make it exit within 30 s.
            var service = Process.Start(new ProcessStartInfo("mono", "VantageService.exe scan")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(typeof(StartMenuScannerTests).Assembly.Location),
            });
            var autoStartUp = Path.Combine(BatteryAI, "autoStartUp.json");
            var appList = Path.Combine(BatteryAI, "appList.json");
            // Waits up to 30 s (300 polls of 100 ms) until both output files exist.
            for (var i = 0; i < 300 && !(File.Exists(autoStartUp) && File.Exists(appList)); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            service.StandardInput.Close();
            Assert.True(service.WaitForExit(30000));

            var startups = JArray.Parse(File.ReadAllText(autoStartUp));
            // Only Chat and Updater are listed, with quotes, arguments and the /once switch
            // removed; Sync and Script are left out.
            Assert.Equal(new[] { @"C:\Apps\Chat\chat.exe", @"C:\Apps\updater.exe" }, startups.Select(a => (string)a["ExePath"]));
            var app = (JObject)JArray.Parse(File.ReadAllText(appList)).Single();
            Assert.Equal("editor", (string)app["ProcessName"]);
            Assert.Equal("Editor", (string)app["DisplayName"]);
            // MetroIconPath is a name relative to the Images folder under BatteryAI.
            Assert.True(File.Exists(Path.Combine(BatteryAI, "Images", (string)app["MetroIconPath"])));
        }

        [Fact]
        public void HourlyRewriteStopsAfterAFailedWrite()
        {
            var scanner = new global::StartMenuScanner.Entry.StartMenuScanner();
            // The timer is a private static field, so it is shared by every scanner instance in
            // the process.
            var timer = (System.Timers.Timer)typeof(global::StartMenuScanner.Entry.StartMenuScanner)
                .GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            scanner.GetDesktopStartApp();
            Assert.True(File.Exists(Path.Combine(BatteryAI, "autoStartUp.json")));
            Assert.True(timer.Enabled);

            // With the output folder gone the next write fails, and the scanner turns its hourly
            // timer off.
            Directory.Delete(BatteryAI, true);
            scanner.GetDesktopStartApp();
            Assert.False(timer.Enabled);
        }

        [Fact]
        public void RunEntryNeverToggledIsListed()
        {
            SetValues(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "Notes", @"C:\Apps\notes.exe");
            // The entry has no StartupApproved value at all, yet it is still listed.
            Assert.Equal(@"C:\Apps\notes.exe", (string)JArray.Parse(DesktopStartApp.GetAllStartApp()).Single()["ExePath"]);
        }

        [Fact]
        public void StartupShortcutIsNamedAfterItsFile()
        {
            WriteLnk(Path.Combine(Apps, "Editor.lnk"), @"C:\Apps\editor.exe");
            // The private method fills the list passed in args[0], so the same list is read back
            // after Invoke.
            var args = new object[] { new List<DesktopStartApp.DesktopStartAppItem>(), Apps };
            typeof(DesktopStartApp).GetMethod("GetDesktopStartUpApp", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            // The name comes from the shortcut's file name, "Editor", even though the target is
            // the lower-case editor.exe.
            Assert.Equal("Editor", ((List<DesktopStartApp.DesktopStartAppItem>)args[0]).Single().Name);
        }
    }
}
