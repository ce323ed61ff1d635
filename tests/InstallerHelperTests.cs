/*
 * Runs the installer helper end to end through the service executable under Mono, then checks what
 * it wrote to the registry and to disk. The constructor builds a fresh payload for each test: a
 * service executable, a subscription whose filters accept one add-in and refuse another, and three
 * add-in folders, one of them unlisted. Dispose removes every registry key and folder the helper
 * writes. StartService, RunService and ReplyTo drive the helper over standard input and output,
 * and Value reads the results back from the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using Evritra.Vantage;
using Evritra.VantageService.InstallerHelper.Services;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The installer helper, started as the service stand-in starts it. The helper's folders
    /// come from the variables tests/run.sh sets; the Vantage folder is Mono's common app data.
    /// </summary>
    public class InstallerHelperTests : IDisposable
    {
        /// <summary>
        /// The folder holding the test assembly; it is the working directory, so the relative
        /// executable names in the process start calls resolve there.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(InstallerHelperTests).Assembly.Location);
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "installer-tests");
        private static readonly string Payload = Path.Combine(Root, "payload");
        private static readonly string InstallFolder = Path.Combine(Root, "Install", "SettingsService");
        private static readonly string VantageFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/CALTETIX/Vantage";
        /// <summary>
        /// The PCSettings_tst segment matches the app user model id that the removal test writes to
        /// the registry, which is how that test expects the helper to locate this folder.
        /// </summary>
        private static readonly string BatteryAIFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                                         "/Packages/PCSettings_tst/LocalState/NECPCSettingsData/BatteryAI";

        public InstallerHelperTests()
        {
            // Every test uses the same fixed paths and registry keys, so whatever an earlier or
            // interrupted run left behind is removed before the payload is built.
            Dispose();
            Directory.CreateDirectory(Path.Combine(Payload, "SettingsService"));
            File.WriteAllText(Path.Combine(Payload, "SettingsService", "SettingsService.exe"), "service");
            Directory.CreateDirectory(Path.Combine(Payload, "ImController"));
            // The install test expects DataCollection to be copied and Refused to be skipped.
            // DataCollection pairs an unknown tag expecting false with a bitness pattern of 32 or
            // 64 expecting true. Refused has one unnamed filter expecting false.
            File.WriteAllText(Path.Combine(Payload, "ImController", "ImControllerSubscription.xml"),
                "<PackageSubscription><Packages>" +
                "<Package><PackageInformation name='DataCollection' /><ApplicabilityFilter>" +
                "<Filter name='NoSuchTag' match='x' value='false' /><Filter name='OperatingSystemBitness' match='^(32|64)$' value='true' />" +
                "</ApplicabilityFilter></Package>" +
                "<Package><PackageInformation name='Refused' /><ApplicabilityFilter><Filter value='false' /></ApplicabilityFilter></Package>" +
                "</Packages></PackageSubscription>");
            // Unlisted has an add-in folder but no package entry, and the install test expects it
            // not to be copied.
            foreach (var addin in new[] { "DataCollection", "Refused", "Unlisted" })
            {
                Directory.CreateDirectory(Path.Combine(Payload, "Addins", addin));
                File.WriteAllText(Path.Combine(Payload, "Addins", addin, "addin.dll"), addin);
            }
        }

        public void Dispose()
        {
            // Passing false stops DeleteSubKeyTree from throwing on a missing key, so Dispose also
            // works on a clean machine and when the constructor calls it.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CALTETIX", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\SettingsService", false);
            // The third folder is the ImController data location that the uninstall test expects
            // to be gone.
            foreach (var folder in new[] { Root, VantageFolder, Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CALTETIX") })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        private static Process StartService(params string[] args)
        {
            // The leading installer argument selects the helper mode. Each argument is wrapped in
            // double quotes so a path containing spaces stays a single argument.
            var service = Process.Start(new ProcessStartInfo("mono",
                "VantageService.exe installer " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin,
            });
            // Reading the start line blocks until the helper is running, and it keeps that line
            // out of the output that callers read.
            service.StandardOutput.ReadLine(); // "InstallerHelper started, pid N"
            return service;
        }

        /// <summary>
        /// Sends the commands, ends the service's input and returns what it printed.
        /// </summary>
        private static string RunService(string[] commands, params string[] args)
        {
            var service = StartService(args);
            foreach (var command in commands)
            {
                service.StandardInput.WriteLine(command);
            }
            // Closing input ends the command stream. ReadToEnd returns only after the helper
            // closes its output, and the process then has 60 seconds to exit.
            service.StandardInput.Close();
            var output = service.StandardOutput.ReadToEnd();
            Assert.True(service.WaitForExit(60000));
            return output;
        }

        private static string ReplyTo(Process service, string command)
        {
            service.StandardInput.WriteLine(command);
            string line;
            // Log lines are skipped until the first reply. If output ends before any reply,
            // ReadLine returns null and StartsWith throws, which fails the test.
            while (!(line = service.StandardOutput.ReadLine()).StartsWith("Reply: "))
            {
            }
            return line;
        }

        /// <summary>
        /// Each read opens and closes its key: Mono rereads a key's file only when no handle holds it.
        /// </summary>
        private static object Value(string key, string name)
        {
            // OpenSubKey gives null for a missing key, and the null-conditional call turns that
            // into a null result. The tests read null as "never written".
            using (var opened = Registry.LocalMachine.OpenSubKey(key))
            {
                return opened?.GetValue(name);
            }
        }

        /// <summary>
        /// The tests expect this value to be null before any install and 100 once an install has
        /// finished.
        /// </summary>
        private static object InstallPosition => Value(@"SOFTWARE\CALTETIX\Upgrade", "installPosition");

        /// <summary>
        /// The only command sent is WaitExit. The install is described entirely by the arguments,
        /// and the tests inspect its result after the helper has exited.
        /// </summary>
        private static void Install(string instParam = "ProductVersion=9.1") =>
            RunService(new[] { "WaitExit" }, "/Install", "/TempFolder=" + Payload, "/InstallFolder=" + InstallFolder, "/InstParam=" + instParam);

        [Fact]
        public void InstallRunsToFinishAndRecordsVersionAndPosition()
        {
            // InstParam holds space-separated key=value tokens. Channel=beta is included so that
            // only the ProductVersion token, 9.1, is expected in MachineInfo.
            Install("Channel=beta ProductVersion=9.1");

            Assert.Equal(100, InstallPosition);
            Assert.Equal("9.1", Value(@"SOFTWARE\CALTETIX\MachineInfo", "ProductVersion"));
            // ImagePath is the install folder joined with a forward slash and wrapped in double
            // quotes.
            Assert.Equal($"\"{InstallFolder}/SettingsService.exe\"", Value(@"SYSTEM\CurrentControlSet\Services\SettingsService", "ImagePath"));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "SettingsService.exe")));
            Assert.True(Directory.Exists(VantageFolder + "/Addins/DataCollection"));
            Assert.False(Directory.Exists(VantageFolder + "/Addins/Refused"));
            Assert.False(Directory.Exists(VantageFolder + "/Addins/Unlisted"));
        }

        [Fact]
        public void WaitCommandInstallsOnlyOnInstallCommand()
        {
            // With InstParam=WaitCommand the helper waits for commands instead of installing
            // straight away.
            var service = StartService("/Install", "/TempFolder=" + Payload, "/InstallFolder=" + InstallFolder, "/InstParam=WaitCommand");

            Assert.Contains("InstallerHelper GetStatus Succeed", ReplyTo(service, "GetStatus"));
            // Uninstall is refused with 404 before anything is installed, and the install position
            // stays null until the Install command arrives.
            Assert.Contains("\"ErrorCode\":404", ReplyTo(service, "Uninstall"));
            Assert.Null(InstallPosition);
            Assert.Contains("\"ErrorCode\":0", ReplyTo(service, "Install"));
            Assert.Contains("\"ErrorCode\":0", ReplyTo(service, "WaitExit"));
            Assert.Equal(100, InstallPosition);
            service.StandardInput.Close();
            Assert.True(service.WaitForExit(60000));
        }

        [Fact]
        public void WaitCommandInstallsWhenServiceExits()
        {
            RunService(new string[0], "/Install", "/TempFolder=" + Payload, "/InstallFolder=" + InstallFolder, "/InstParam=WaitCommand");

            // Here the install happens only after the session ends, so the test polls up to 100
            // times 100 ms, that is 10 seconds, before asserting.
            for (var i = 0; i < 100 && InstallPosition == null; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(100, InstallPosition);
        }

        [Fact]
        public void UninstallAndRemoveAddinsRemoveTheirParts()
        {
            Install();
            // The helper derives the package folder from this id; the PCSettings_tst part before
            // the "!" matches BatteryAIFolder.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\NECPC Settings"))
            {
                key.SetValue("LESAppUserModelId", "PCSettings_tst!App");
            }
            Directory.CreateDirectory(BatteryAIFolder);

            // /REMOVEADDINS is expected to delete the Addins tree and the package's BatteryAI
            // folder, while the service file and its registration stay.
            RunService(new string[0], "/REMOVEADDINS");
            Assert.False(Directory.Exists(VantageFolder + "/Addins"));
            Assert.False(Directory.Exists(BatteryAIFolder));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "SettingsService.exe")));
            Assert.NotNull(Value(@"SYSTEM\CurrentControlSet\Services\SettingsService", "ImagePath"));

            // The folder is recreated because the previous step deleted it, so the test can show
            // that uninstall removes it as well.
            Directory.CreateDirectory(BatteryAIFolder);
            RunService(new string[0], "/Uninstall", "/InstallFolder=" + InstallFolder);
            Assert.Null(Value(@"SYSTEM\CurrentControlSet\Services\SettingsService", "ImagePath"));
            Assert.Null(Value(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1", "InstallLocation"));
            Assert.False(Directory.Exists(InstallFolder));
            Assert.False(Directory.Exists(VantageFolder));
            Assert.False(Directory.Exists(Environment.ExpandEnvironmentVariables(@"%PROGRAMDATA%\CALTETIX\ImController")));
            Assert.False(Directory.Exists(BatteryAIFolder));
        }

        [Fact]
        public void UntrustedParentAndCallerAreRefused()
        {
            // A parent that only names the service.
            var helper = Process.Start(new ProcessStartInfo("sh",
                $"-c \"mono Evritra.VantageService.InstallerHelper.exe /Install /TempFolder={Payload} /InstallFolder={InstallFolder}; true\" {Bin}/VantageService.exe")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin,
            });
            Assert.True(helper.WaitForExit(30000));
            Assert.Contains("parent process is not trusted", helper.StandardOutput.ReadToEnd());
            Assert.Null(InstallPosition);

            var service = StartService("/Install", "/TempFolder=" + Payload, "/InstallFolder=" + InstallFolder, "/InstParam=WaitCommand");
            // The GetStatus reply shows the helper is listening before the direct request is sent.
            ReplyTo(service, "GetStatus");
            // This is an Install request sent straight to the helper's RPC endpoint from the test
            // process. It must get an empty answer, and after a one-second wait nothing may have
            // been installed.
            var request = "{\"Contract\":\"VantageServiceInstall\",\"Command\":\"Install\",\"Payload\":\"\"}";
            Assert.Equal(string.Empty, new RpcClient("0AFD4806-1684-4413-AF9E-355CCE12611B").MakeRequest(request, null, null));
            System.Threading.Thread.Sleep(1000);
            Assert.Null(InstallPosition);
            // The same command over standard input is then accepted. WaitExit lets the install
            // finish before input is closed.
            ReplyTo(service, "Install");
            ReplyTo(service, "WaitExit");
            service.StandardInput.Close();
            Assert.True(service.WaitForExit(60000));
        }

        [Fact]
        public void ProductVersionIsReadFromItsTokenAndNeverOverwritten()
        {
            // Only the value of the ProductVersion token is returned; a missing token and a null
            // parameter both give an empty string.
            Assert.Equal("2.3", RegistryService.GetRegistryValueFromParam("A=1 ProductVersion=2.3 B=4"));
            Assert.Equal(string.Empty, RegistryService.GetRegistryValueFromParam("A=1"));
            Assert.Equal(string.Empty, RegistryService.GetRegistryValueFromParam(null));
            // Dispose removed MachineInfo, so no version is recorded yet and IsOldVersion is true.
            Assert.True(RegistryService.IsOldVersion());

            RegistryService.SetMachineSupportVersionItemVal("ProductVersion", "1.0", RegistryValueKind.String);
            // The second write must not replace the first, so 1.0 stays, and IsOldVersion turns
            // false once a version exists.
            RegistryService.SetMachineSupportVersionItemVal("ProductVersion", "2.0", RegistryValueKind.String);
            Assert.Equal("1.0", Value(@"Software\CALTETIX\MachineInfo", "ProductVersion"));
            Assert.False(RegistryService.IsOldVersion());
        }
    }
}
