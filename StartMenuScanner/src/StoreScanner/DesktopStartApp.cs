/*
 * Collects the programs set to start automatically at sign-in and reports them as indented JSON.
 * GetAllStartApp gathers AppInfo entries from the registry Run keys, the per-user and all-users
 * Startup folders, and installed packages whose manifest declares a startup task. It then keeps
 * only enabled entries and removes duplicates. Each source trims its executable path, drops
 * entries whose path lacks ".exe", and reads an enabled flag from the matching StartupApproved or
 * packaged-app state key under HKCU or HKLM. WMIStartApp and UWPRegistryStartup build the same
 * kind of list from WMI and the StartupApps keys. The sources catch and log their own errors, so a
 * failing source mostly yields an empty or partial list rather than ending the scan.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace StartMenuScanner.StoreScanner
{
    /**
     * <summary>
     * documentation：https://learn.microsoft.com/windows/uwp/library/windows.management.deployment.packagemanager
     * https://learn.microsoft.com/zh-cn/windows/uwp/packaging/how-to-create-desktop-extension-components
     * </summary>
     */
    public partial class DesktopStartApp
    {

        /// <summary>
        /// Runs the registry, startup-folder and packaged-extension scans in that order, keeps
        /// enabled entries, then applies Distinct, which relies on AppInfo's own equality. If
        /// nothing is found the result is "[]". On any exception the error is logged and the empty
        /// string is returned instead of JSON, so callers must handle an empty result as well as an
        /// empty array.
        /// </summary>
        public static string GetAllStartApp()
        {
            string json = string.Empty;
            List<AppInfo> appInfos;
            JsonSerializerSettings jsonSerializerSettings;
            try
            {
                appInfos = new List<AppInfo>();
                appInfos.AddRange(RegistryStartApp());
                appInfos.AddRange(StartupFolderPath());
                appInfos.AddRange(UWPDesktopExtensionStartup());
                jsonSerializerSettings = new JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
                // Only entries whose Enabled flag is true reach the JSON, and each source decides
                // that flag, for example registry entries through the StartupApproved lookup.
                appInfos = appInfos.Where(v => v.Enabled).ToList();
                json = JsonConvert.SerializeObject(appInfos.Distinct(), jsonSerializerSettings);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "GetAllStartApp error info: " + ex.ToString());
            }
            return json;
        }
        
        /// <summary>
        /// Reads every Win32_StartupCommand instance through WMI, using Name as the display name
        /// and the Command string, cut down by CleanValidatePath, as the path. A failure in the
        /// query or in the loop ends the scan, and the items collected so far are returned.
        /// </summary>
        public static List<AppInfo> WMIStartApp()
        {
            List<AppInfo> list = new List<AppInfo>();
            try
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "1. WMI StartUp Items...");
                string wmiQuery = "SELECT * FROM Win32_StartupCommand";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQuery))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        AppInfo app = new AppInfo
                        {
                            DisplayName = GetPropertyValue(item, "Name")?.ToString()?.Trim()?? "Unknown",
                            ExePath = CleanValidatePath(GetPropertyValue(item, "Command")?.ToString()),
                            Enabled = GetEnabledStatus(item)
                        };
                        // An entry is kept only with a real name and a path containing ".exe". The
                        // placeholders "path is empty" and "Invalid path" from CleanValidatePath
                        // fail this test. The check is ordinal and case-sensitive, so a path
                        // ending in ".EXE" does not pass.
                        if (!string.IsNullOrEmpty(app.DisplayName) && app.DisplayName != "Unknown" && app.ExePath.Contains(".exe"))
                        {
                            // A name holding a colon is blanked rather than rejected, so the entry
                            // still appears, with an empty DisplayName.
                            if (app.DisplayName.Contains(":"))
                            {
                                app.DisplayName = string.Empty;
                            }                            
                            list.Add(app);
                        }
                    }
                }
            }
            catch (Exception ex)
            {                
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "Warning: An error occurred while processing the WMI item:: " + ex.ToString());
            }
            return list;
        }

        /// <summary>
        /// Walks the Run keys listed below, treating each value as one program. The value name
        /// becomes DisplayName, and the command line, trimmed by CleanValidatePath, becomes
        /// ExePath. Each key path gets its own try, so a failure on one key is logged and the next
        /// key is still read, while a failure on a single value is swallowed.
        /// </summary>
        public static List<AppInfo> RegistryStartApp()
        {
            List<AppInfo> list = new List<AppInfo>();
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "2.Startup exe information in Registry...");

            var startupPaths = new[]
              {
                @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Run",
                @"HKLM:\Software\Microsoft\Windows\CurrentVersion\Run",
                @"HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run",
                @"HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
              };
            foreach (var path in startupPaths)
            {                
                try
                {
                    // For "HKCU:\Software\..." this yields isHKCU true and regPath "Software\...".
                    // An unrecognised prefix gives a null path, and that entry is skipped.
                    var (hive, regPath, isHKCU) = ParseRegistryPath(path);
                    if (string.IsNullOrEmpty(regPath)) continue;
                    // Values under Wow6432Node, including the RunOnce key, are checked against the
                    // Run32 approval key, and the others against Run. The approval key is read
                    // from the same hive as the Run key itself.
                    var subKey = path.Contains("Wow6432Node") ? "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run32" : "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
                    using (RegistryKey baseKey = isHKCU ? Registry.CurrentUser : Registry.LocalMachine)
                    {
                        using (RegistryKey key = baseKey.OpenSubKey(regPath))
                        {
                            if (key == null) continue;

                            foreach (var valueName in key.GetValueNames())
                            {
                                try
                                {
                                    // The five names listed in IsSystemProperty are skipped,
                                    // compared case-insensitively.
                                    if (IsSystemProperty(valueName)) continue;

                                    var value = key.GetValue(valueName);
                                    if (value == null || string.IsNullOrWhiteSpace(value.ToString())) continue;

                                    var exePath = value.ToString();
                                    var cleanPath = CleanValidatePath(exePath);
                                    // Enabled is looked up by value name in the approval key
                                    // chosen above, e.g. value "Tool" under
                                    // ...\StartupApproved\Run in the same hive.
                                    var app = new AppInfo
                                    {
                                        DisplayName = valueName.Trim(),
                                        ExePath = cleanPath,
                                        Enabled = IsAutoStartUpEnable(isHKCU, subKey, valueName)
                                    };
                                    if (!string.IsNullOrEmpty(app.DisplayName) && app.DisplayName != "Unknown" && app.ExePath.Contains(".exe"))
                                    {
                                        if (app.DisplayName.Contains(":"))
                                        {
                                            app.DisplayName = string.Empty;
                                        }                                        
                                        list.Add(app);
                                    }
                                }
                                catch { /* ignore */ }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "RegistryStartApp error info: " + ex.ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// Every caller passes the second argument as the StartupApproved key path relative to the
        /// hive and the third as the value name read from it.
        /// </summary>
        static bool IsAutoStartUpEnable(bool isHKCU,string path,string subKey)
        {
            bool isAutoStartUp = false;
            try
            {
                using (RegistryKey baseKey = isHKCU ? Registry.CurrentUser : Registry.LocalMachine)
                {
                    using (RegistryKey autoStartKey = baseKey.OpenSubKey(path))
                    {
                        // An entry the user never toggled has no value (nor, maybe, the key)
                        // and is enabled.
                        if (autoStartKey == null) return true;
                        var stateValue = autoStartKey.GetValue(subKey, null);
                        isAutoStartUp = stateValue == null;
                        if (stateValue != null)
                        {                          
                            byte[] stateBytes = stateValue as byte[];
                            if (stateBytes != null && stateBytes.Length >= 1)
                            {                               
                                // Only the first byte of the binary value is checked: 0x02 or 0x06
                                // counts as enabled, and any other first byte counts as disabled.
                                // A non-binary value, an empty array or any exception yields false.
                                if (stateBytes[0] == 0x02 || stateBytes[0] == 0x06) 
                                {
                                    isAutoStartUp = true;                                   
                                }
                                else
                                {                                    
                                    isAutoStartUp = false;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                /* ignore */
            }
            return isAutoStartUp;
        }

        /// <summary>
        /// Reads the State value under ...\SystemAppData\&lt;family name&gt;\&lt;task id&gt; in the
        /// chosen hive and reports enabled only when it parses to 2. For example, a DWORD 2 comes
        /// back as an int whose text is "2", giving true. A missing key or value, text that does
        /// not parse (leaving state at 0), or any exception gives false.
        /// </summary>
        static bool IsUwpAutoStartUpEnable(bool isHKCU, string subKey)
        {
            bool isAutoStartUp = false;
            try
            {
                string Path = $@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\{subKey}";
                using (RegistryKey baseKey = isHKCU ? Registry.CurrentUser : Registry.LocalMachine)
                {
                    using (RegistryKey autoStartKey = baseKey.OpenSubKey(Path))
                    {
                        if (autoStartKey == null) return isAutoStartUp;
                        var stateValue = autoStartKey.GetValue("State", null);
                        if (stateValue != null)
                        {
                            int.TryParse(stateValue.ToString(), out int state);
                            if (state == 2)
                            {
                                isAutoStartUp = true;
                            }
                            else
                            {
                                isAutoStartUp = false;
                            }                            
                        }
                    }
                }
            }
            catch
            {
                /* ignore */
            }
            return isAutoStartUp;
        }

        /// <summary>
        /// Lists the files in the current user's and the all-users Startup folders, following .lnk
        /// shortcuts to their targets. The display name is the file name without extension, and the
        /// approval lookup uses the StartupFolder key with the full file name, e.g. "Tool.lnk".
        /// </summary>
        public static List<AppInfo> StartupFolderPath()
        {
            var apps = new List<AppInfo>();
            try
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "\n3.Startup folder path entry...");
                var startupPaths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup)), // Current User
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup))  // Allow Users Location
                };
                foreach (var folderPath in startupPaths)
                {
                    if (!Directory.Exists(folderPath)) continue;
                    // The per-user Startup folder lies under the profile path, so it is checked in
                    // HKCU, while the common folder falls through to HKLM.
                    bool isHKCU = folderPath.Contains(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

                    foreach (var file in Directory.GetFiles(folderPath))
                    {
                        try
                        {
                            var fileInfo = new FileInfo(file);
                            string targetPath = file;

                            // Resolve shortcut
                            if (fileInfo.Extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                            {
                                // If the shortcut cannot be resolved, its own .lnk path is kept,
                                // which then fails the ".exe" check below unless that text appears
                                // elsewhere in the path.
                                targetPath = ResolveShortcut(file) ?? file;
                            }
                            var app = new AppInfo
                            {
                                DisplayName = Path.GetFileNameWithoutExtension(fileInfo.Name),
                                ExePath = targetPath,
                                Enabled = IsAutoStartUpEnable(isHKCU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", fileInfo.Name)
                            };
                            if (!string.IsNullOrEmpty(app.DisplayName) && app.DisplayName != "Unknown" && app.ExePath.Contains(".exe"))
                            {
                                if (app.DisplayName.Contains(":"))
                                {
                                    app.DisplayName = string.Empty;
                                }
                                apps.Add(app);
                                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"Startup folder path entry path app：DisplayName:{app.DisplayName};ExePath:{app.ExePath};AppStatus:{app.Enabled}");
                            }
                        }
                        catch { /* ignore */ }
                    }
                }                
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "StartupFolderPath error info: " + ex.ToString());
            }
            return apps;
        }

        /// <summary>
        /// Reads each subkey of the StartupApps keys in both hives as one entry. The Disabled
        /// value, as integer 1 or string "1", marks the entry disabled; anything else, including no
        /// value, leaves it enabled. DisplayName falls back to the subkey name, and the path comes
        /// from the ExePath value, then Path, then the empty string.
        /// </summary>
        public static List<AppInfo> UWPRegistryStartup()
        {
            var apps = new List<AppInfo>();
            try
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "\n4. UWP Registry Startup Item...");
                var uwpRunPath = new[]
                {
                    @"HKCU:\Software\Microsoft\Windows\CurrentVersion\StartupApps", //用户注册表
                    @"HKLM:\Software\Microsoft\Windows\CurrentVersion\StartupApps"  //计算机注册表
                };
                foreach (var path in uwpRunPath)
                {
                    var (hive, regPath, isHKCU) = ParseRegistryPath(path);
                    if (string.IsNullOrEmpty(regPath)) continue;                    
                    using (RegistryKey baseKey = isHKCU ? Registry.CurrentUser : Registry.LocalMachine)
                    {
                        using (RegistryKey key = baseKey.OpenSubKey(regPath))
                        {
                            if (key == null) continue;
                            foreach (var subKeyName in key.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                                {
                                    if (subKey == null) continue;

                                    bool enabled = true;
                                    if (subKey.GetValue("Disabled") is int enabledValue && enabledValue == 1 ||
                                        subKey.GetValue("Disabled") is string enabledString && enabledString == "1")
                                    {
                                        enabled = false;
                                    }

                                    var app = new AppInfo
                                    {
                                        DisplayName = (subKey.GetValue("DisplayName") as string)?.Trim() ?? subKeyName.Trim(),
                                        ExePath = (subKey.GetValue("ExePath") as string)?.Trim() ?? (subKey.GetValue("Path") as string)?.Trim() ?? string.Empty,
                                        Enabled = enabled
                                    };
                                    if (!string.IsNullOrEmpty(app.DisplayName) && app.DisplayName != "Unknown" && app.ExePath.Contains(".exe"))
                                    {
                                        // Environment variables are expanded only after the
                                        // filter, so the ".exe" test runs on the raw text, e.g.
                                        // "%LOCALAPPDATA%\x\run.exe".
                                        app.ExePath = Environment.ExpandEnvironmentVariables(app.ExePath);
                                        if (app.DisplayName.Contains(":"))
                                        {
                                            app.DisplayName = string.Empty;
                                        }
                                        apps.Add(app);
                                        Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"UWP Registry Startup Item path app：DisplayName:{app.DisplayName};ExePath:{app.ExePath};AppStatus:{app.Enabled}");
                                    }                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "UWPRegistryStartup error info: " + ex.ToString());
            }            
            return apps;
        }

        /// <summary>
        /// Reads the manifest of each package installed for the current user. When an Extension has
        /// category windows.startupTask, its executable paths become entries tagged with the
        /// package family name and task id. After all packages are read, entries are deduplicated
        /// by ExePath, and only then is Enabled looked up. A package whose manifest is missing,
        /// empty, unparsable or lacks Extension nodes is logged and skipped. Any other error inside
        /// one package skips only that package.
        /// </summary>
        public static List<AppInfo> UWPDesktopExtensionStartup()
        {
            List<AppInfo> appInfoList = new List<AppInfo>();
            List<AppInfo> distinctAppInfoList = new List<AppInfo>();
            HashSet<string> exePathSet = new HashSet<string>();
            var packageManager = new Windows.Management.Deployment.PackageManager();

            try
            {
                var Apps = FindPackagesForCurrentUser();
                if (Apps == null || !Apps.Any())
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Info, "No installed UWP apps found");
                    return appInfoList;
                }
                foreach (var app in Apps)
                {
                    try
                    {
                        // Packages without an install location have no manifest to read, so they
                        // are passed over.
                        if (app.InstalledLocation == null) continue;
                        //obtain the manifest path of the program
                        string manifestPath = Path.Combine(app.InstalledLocation.Path, "AppxManifest.xml");
                        if (!File.Exists(manifestPath))
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{app.DisplayName}not exist：" + manifestPath);
                            continue;
                        }
                        string manifestContent = string.Empty;
                        try
                        {
                            manifestContent = File.ReadAllText(manifestPath, Encoding.UTF8);
                            if (string.IsNullOrWhiteSpace(manifestContent))
                            {
                                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"The manifest file of the application {app.DisplayName}is empty");
                                continue;
                            }
                        }
                        catch (Exception loadEx)
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"Failed to read the manifest of the application {app.DisplayName}：{loadEx.Message}");
                            continue;
                        }

                        var manifestDoc = new XmlDocument();
                        try
                        {
                            manifestDoc.LoadXml(manifestContent);
                        }
                        catch (XmlException xmlEx)
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"Failed to parse the {app.DisplayName} app manifest XML：{xmlEx.Message}");
                            continue;
                        }

                        // find Extension node
                        XmlNodeList desktopExtensions = manifestDoc.SelectNodes("//*[local-name()='Extension']");
                        // Application nodes are needed only when a startup task carries no
                        // Executable attribute of its own.
                        XmlNodeList Applications = manifestDoc.SelectNodes("//*[local-name()='Application']");

                        if (desktopExtensions == null || desktopExtensions.Count == 0)
                        {
                            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"The application {app.DisplayName} has no Extension node");
                            continue;
                        }

                        //obtain the self info of UWP-app
                        string displayName = app.DisplayName?.Trim() ?? "Unknown";
                        // These values carry across all Extension nodes of one package, so the
                        // last startup task with a DisplayName or TaskId sets them for every entry
                        // the package produces.
                        bool foundStartupTask = false;
                        string taskId = string.Empty;
                        string installLocation = app.InstalledLocation.Path;
                        string exePath = string.Empty;
                        // "Unknown" means no startup task has supplied an Executable yet. Since it
                        // is not reset per extension, a later task without the attribute reuses
                        // the earlier task's executable.
                        string Executable = "Unknown";
                        List<string> exeList = new List<string>();
                        var startupTaskStatus = false;
                        List<String> msixmanagerList = new List<string>();

                        foreach (XmlNode extension in desktopExtensions)
                        {
                            string Id = string.Empty;
                            string categoryValue = extension.Attributes["Category"]?.Value ?? string.Empty;
                            // Each non-startup extension triggers a scan of the whole manifest for
                            // Executable attributes. msixmanagerList therefore ends up with every
                            // executable of the package joined to the install folder, each
                            // distinct path once.
                            if (categoryValue != "windows.startupTask")
                            {                                
                                XmlNodeList Executables = manifestDoc.SelectNodes("//*[@Executable]");
                                foreach (XmlNode executableNode in Executables)
                                {
                                    var executablePath = executableNode.Attributes["Executable"]?.InnerText ?? "No Value";
                                    var msixmanager = Path.Combine(installLocation, executablePath);
                                    if (!msixmanagerList.Contains(msixmanager))
                                    {
                                        msixmanagerList.Add(msixmanager);
                                    }
                                }                        
                                continue;
                            }
                            // The StartupTask child overrides the package display name and
                            // supplies the TaskId that the state lookup later combines with the
                            // family name.
                            XmlNode startupTask = extension.SelectSingleNode("./*[local-name()='StartupTask']");
                            foundStartupTask = true;
                            if (startupTask != null)
                            {
                                if (startupTask.Attributes["DisplayName"] != null)
                                {
                                    displayName = startupTask.Attributes["DisplayName"].Value.Trim();
                                }
                                if (startupTask.Attributes["TaskId"] != null)
                                {
                                    taskId = startupTask.Attributes["TaskId"].Value.Trim();
                                }
                            }
                            //obtain the main file path.
                            if (extension.Attributes["Executable"] != null)
                            {
                                Executable= extension.Attributes["Executable"].Value.Trim();
                            }

                            if (Executable != "Unknown")
                            {
                                //use exePath
                                exePath = Path.Combine(app.InstalledLocation.Path, Executable);
                            }
                            else
                            {                                
                                // Without an Executable on the extension, the Application whose Id
                                // is "App" supplies one. If none matches, Id stays empty and
                                // exePath is the install folder itself, which the ".exe" check
                                // later drops unless that text is in the folder path.
                                foreach (XmlNode application in Applications)
                                {
                                    var appId = application.Attributes["Id"]?.Value ?? string.Empty;
                                    if (appId == "App")
                                    {
                                        if (application.Attributes["Executable"] != null)
                                        {
                                            Id = application.Attributes["Executable"].Value.Trim();                                            
                                        }
                                    }
                                }
                                //use the executable of the main application
                                exePath = Path.Combine(installLocation, Id);
                            }
                            if (!exeList.Contains(exePath)) 
                            {
                                exeList.Add(exePath);
                            }
                        }
                        // Only packages with at least one startup task contribute the collected
                        // executables, appended after the startup-task paths. A package with only
                        // other extensions produces no entries.
                        if (foundStartupTask)
                        {
                            exeList.AddRange(msixmanagerList);
                        }
                        foreach(var exeFilePath in exeList)
                        {                            
                            // Enabled is not set here; the deduplication loop below fills it in.
                            var appInfo = new AppInfo
                            {
                                DisplayName = displayName,
                                FamilyName = app.Id.FamilyName,
                                ExePath = exeFilePath,
                                TaskId = taskId,
                            };

                            // Unlike the other sources, an empty DisplayName passes here. Only the
                            // "Unknown" placeholder and paths without ".exe" are rejected.
                            if (appInfo.DisplayName != "Unknown" && appInfo.ExePath.Contains(".exe"))
                            {
                                if (appInfo.DisplayName.Contains(":"))
                                {
                                    appInfo.DisplayName = string.Empty;
                                }
                                appInfoList.Add(appInfo);
                                Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $" UWP Desktop Extension Startup Item：DisplayName:{appInfo.DisplayName};ExePath:{appInfo.ExePath};AppStatus:{appInfo.Enabled}");
                            }
                        }
                    }
                    catch (Exception appEx)
                    {
                        // Catch any exceptions during single application processing to avoid crashing the whole process
                        Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"Failed to process the application {app.DisplayName}：{appEx.Message}");
                    }
                }
                // For entries with the same exact ExePath, only the first is kept, so its family
                // name and task id decide the state lookup. State is read from HKCU first, and
                // from HKLM only when HKCU does not report 2.
                foreach (var appInfoItem in appInfoList)
                {
                    if (appInfoItem == null) continue;                     
                    if (!exePathSet.Contains(appInfoItem.ExePath))
                    {
                        exePathSet.Add(appInfoItem.ExePath);
                        appInfoItem.Enabled = IsUwpAutoStartUpEnable(true, $"{appInfoItem.FamilyName}\\{appInfoItem.TaskId}");
                        if (!appInfoItem.Enabled) appInfoItem.Enabled = IsUwpAutoStartUpEnable(false, $"{appInfoItem.FamilyName}\\{appInfoItem.TaskId}");
                        distinctAppInfoList.Add(appInfoItem);
                    }                   
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, "UWPDesktopExtensionStartup error info: " + ex.ToString());
            }
            return distinctAppInfoList;
        }

        /// <summary>
        /// Lists the packages registered for the current user's SID through PackageManager. On any
        /// failure it logs and returns null, which the caller treats like an empty list.
        /// </summary>
        private static List<Windows.ApplicationModel.Package> FindPackagesForCurrentUser()
        {
            var packageManager = new Windows.Management.Deployment.PackageManager();
            List<Windows.ApplicationModel.Package>  AppList = null;

            try
            {
                //get the current user SID
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                string userSid = currentUser.User.ToString();

                //find the APP which are installed for self
                AppList = packageManager.FindPackagesForUser(userSid).ToList();
            }
            catch (Exception ex)
            {
               Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"FindPackagesForCurrentUser failed, error<{ex.Message}>");
            }

            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"FindPackagesForCurrentUser end...");
            return AppList;
        }

        #region Common methods
        /// <summary>
        /// Reduces a command line to its executable path. A leading quoted part is unwrapped,
        /// everything after the first ".exe" is cut, and environment variables are expanded. For
        /// example, "C:\Program Files\A\a.exe" -min gives C:\Program Files\A\a.exe. Null or empty
        /// input returns "path is empty", and an exception returns "Invalid path"; neither contains
        /// ".exe", so callers drop them.
        /// </summary>
        private static string CleanValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "path is empty";
            try
            {
                string cleanedPath = path.Trim();

                if (cleanedPath.StartsWith("\""))
                {
                    int endQuoteIndex = cleanedPath.IndexOf("\"", 1);
                    // An opening quote with no closing partner leaves the text unchanged, opening
                    // quote included.
                    if (endQuoteIndex > 0)
                    {
                        cleanedPath = cleanedPath.Substring(1, endQuoteIndex - 1).Trim();
                    }
                }

                int exeIndex = cleanedPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // The match must start after index 0, and text without a match is returned as is,
                // with no variable expansion.
                if (exeIndex > 0)
                {
                    cleanedPath = cleanedPath.Substring(0, exeIndex + 4).Trim();
                    cleanedPath = Environment.ExpandEnvironmentVariables(cleanedPath);
                }
                return cleanedPath;
            }
            catch
            {
                return "Invalid path"; 
            }
        }

        /// <summary>
        /// Both prefixes are five characters followed by a backslash, so Substring(6) strips
        /// "HKCU:\" or "HKLM:\" and leaves the path relative to the hive. The callers here use only
        /// the path and the flag.
        /// </summary>
        private static (RegistryHive? hive, string path, bool isHKCU) ParseRegistryPath(string path)
        {
            if (path.StartsWith("HKCU:", StringComparison.OrdinalIgnoreCase))
                return (RegistryHive.CurrentUser, path.Substring(6), true);
            if (path.StartsWith("HKLM:", StringComparison.OrdinalIgnoreCase))
                return (RegistryHive.LocalMachine, path.Substring(6), false);
            return (null, null, false);
        }

        private static bool IsSystemProperty(string propertyName)
        {
            var systemProps = new[] { "PSPath", "PSParentPath", "PSChildName", "PSDrive", "PSProvider" };
            return systemProps.Contains(propertyName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First asks the WScript.Shell COM object for the shortcut's TargetPath, then releases
        /// both COM objects. If that throws, it scans the raw file bytes for ":\", widens each
        /// match to the surrounding run of printable ASCII, and returns the first such string that
        /// exists as a file or folder. It returns null when neither way finds a target.
        /// </summary>
        private static string ResolveShortcut(string shortcutPath)
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                string target = shortcut.TargetPath;
                Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shell);
                return target;
            }
            catch
            {
                try
                {
                    byte[] data = File.ReadAllBytes(shortcutPath);     
                     string str = Encoding.Default.GetString(data);

                    for (int i = 0; i < data.Length - 4; i++)
                    {
                        if (data[i] == 0x3A && data[i + 1] == 0x5C)
                        {
                            // Walks back while bytes are printable (32 to 126), stopping one
                            // before the run or at index 0. The extracted string therefore begins
                            // at start + 1 and ends before the first unprintable byte after the
                            // match.
                            int start = i - 1;
                            while (start > 0 && data[start] >= 32 && data[start] <= 126)
                                start--;

                            int end = i;
                            while (end < data.Length && data[end] >= 32 && data[end] <= 126)
                                end++;

                            string path = Encoding.Default.GetString(data, start + 1, end - start - 1);
                            if (File.Exists(path) || Directory.Exists(path))
                                return path;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the named WMI property value, or null when the property is missing, has no
        /// value, or reading it throws.
        /// </summary>
        public static object GetPropertyValue(ManagementObject obj, string propertyName)
        {
            try
            {
                if (obj.Properties[propertyName]?.Value != null)
                {
                    return obj.Properties[propertyName].Value;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the Enabled property with Convert.ToBoolean. A missing property or a failed
        /// conversion yields false.
        /// </summary>
        public static bool GetEnabledStatus(ManagementObject item)
        {
            try
            {
                var enabledValue = GetPropertyValue(item, "Enabled");
                if (enabledValue != null)
                {
                    return Convert.ToBoolean(enabledValue);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
