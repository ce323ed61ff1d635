/*
 * Determines the machine's preload version label, a calendar-year-and-quarter string such as
 * CY25Q3, once at Initialize and serves it from PreloadVersion. GetPreloadVersion first tries a
 * registry value and returns it unchanged. Otherwise it extracts MFGSTAT.zip from the Windows
 * folder into a temp folder, scans AOD.DAT for the highest -nnnnQ- tag and converts it to a year
 * and quarter, falling back to the fixed default CY26Q1. A version found by that slower path is
 * written back to the registry value, so later runs take the first path. Exceptions are logged and
 * swallowed at each level, and whatever value was set by then is returned.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Timers;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.Remoting.Contexts;

using PowerPredictLib;
using PowerPredictLib.Train;
using PowerPredictLib.Utils;
using PowerPredictLib.Processes;

using CALTETIXDataCollectionLib.Utils;
using SharpCompress.Archives;
using Vantage_IPC;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static Logging.Logger;

namespace DataCollection.DataItems.Sku_sw
{
    /// <summary>
    /// Singleton that caches the preload version found at Initialize.
    /// </summary>
    public class PreloadVersionData : DataBase
    {
        public static PreloadVersionData Instance { get; } = new PreloadVersionData();

        /// <summary>
        /// Empty until Initialize completes; read by the PreloadVersion property.
        /// </summary>
        string _report_preload_version = string.Empty;
        private PreloadVersionData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
                // The archive extraction and file scan happen only here, not on each property
                // read.
                _report_preload_version = GetPreloadVersion();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }
        public override void Finialize()
        {
            Log(LogSeverity.Information, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Finialize end");
        }
        public string PreloadVersion
        {
            get
            {
                return _report_preload_version;
            }
        }
        /// <summary>
        /// Get SKU preload version, like CY26Q1
        /// Has already one preload version ,like CY26Q1, skip read param(unzip)
        ///  N1: Read from registry "SOFTWARE\\CALTETIX\\NPSpeed" "PreloadVersion" first
        ///  N2: If not found, read from AOD.DAT in MFGSTAT.zip
        ///  N3: Default CY26Q1
        /// </summary>
        /// <returns></returns>
        private string GetPreloadVersion()
        {
            Log(LogSeverity.Information, "GetPreloadVersion begin");
            string preloadVersion = string.Empty;
            try
            {
                // N1  Read from registry
                if (RegistryUtils.IsRegValueExisting(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "PreloadVersion"))
                {
                    // A null registry value becomes null through the conditional access and falls
                    // through to the AOD path below.
                    preloadVersion = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", "PreloadVersion")?.ToString();
                    // An empty or null registry value is treated as absent, so the archive path
                    // runs and overwrites it.
                    if (!String.IsNullOrEmpty(preloadVersion))
                    {
                        Log(LogSeverity.Information, "GetPreloadVersion read preload version from regisry: " + preloadVersion);
                        // If reading the version is successful, return it directly
                        return preloadVersion;
                    }
                }

                // N2 Read from AOD
                preloadVersion = GetPreloadVersionFromAOD();
                // An empty result here means the archive, AOD.DAT or a matching tag was missing,
                // or extraction or parsing failed.
                Log(LogSeverity.Information, "GetPreloadVersion read preload version from AOD: " + preloadVersion);

                // Not found
                if (string.IsNullOrEmpty(preloadVersion))
                {
                    // Return CY26Q1 as default
                    preloadVersion = "CY26Q1";
                    Log(LogSeverity.Warning, "GetPreloadVersion preload vesion from AOD is empty, using CY26Q1 as default");
                }

                // Write PreloadVersion data to registry "SOFTWARE\\CALTETIX\\NPSpeed"
                RegistryUtils.SetRegKeyValue(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", RegistryValueKind.String, "PreloadVersion", preloadVersion);

            }
            catch (Exception ex)
            {
                // If writing to the registry fails, preloadVersion already holds the AOD or
                // default value, so that value is still returned.
                Log(LogSeverity.Error, "GetPreloadVersion has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "GetPreloadVersion end, preloadVersion: " + preloadVersion);
            return preloadVersion;
        }

        /// <summary>
        /// Read the "-2509Q-" from zip file by C# 
        /// The folder is %WINDIR%\MFGSTAT.zip as Model data
        /// </summary>
        /// <returns></returns>
        private string GetPreloadVersionFromAOD()
        {
            Log(LogSeverity.Information, "GetPreloadVersionFromAOD begin");
            string preloadVersion = string.Empty;
            try
            {
                // The archive is expected directly in the Windows folder; without it the method
                // returns empty at once.
                string modelFilepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows) + @"\MFGSTAT.zip";
                if (!File.Exists(modelFilepath))
                {
                    Log(LogSeverity.Warning, "GetPreloadVersionFromAOD, MFGSTAT.zip is missing");
                    return string.Empty;
                }
                // GetTempPath ends with a separator, so this names a MFGSTAT folder directly under
                // the temp directory.
                string unzipFolder = Path.GetTempPath() + "MFGSTAT";
                // If the folder does not exist, create a folder
                if (!Directory.Exists(unzipFolder))
                {
                    Directory.CreateDirectory(unzipFolder);
                }
                Log(LogSeverity.Warning, "GetPreloadVersionFromAOD, unzip folder:" + unzipFolder);

                // Unzip file
                var _readerOptions = new SharpCompress.Readers.ReaderOptions();
                // Entry names in the archive are decoded as UTF-8.
                _readerOptions.ArchiveEncoding.Default = Encoding.GetEncoding("utf-8");
                // The archive is password-protected; the password travels in the reader options
                // used to open it.
                _readerOptions.Password = "<ARCHIVE_PASSWORD>";
                using (var archive = SharpCompress.Archives.ArchiveFactory.Open(modelFilepath, _readerOptions))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries are skipped; WriteToDirectory creates the folders
                        // needed by the file entries.
                        if (!entry.IsDirectory)
                        {
                            // ExtractFullPath keeps the archive's folder structure and Overwrite
                            // replaces files from earlier runs, so stale copies do not linger.
                            entry.WriteToDirectory(unzipFolder, new SharpCompress.Common.ExtractionOptions()
                            {
                                ExtractFullPath = true,
                                Overwrite = true
                            });
                        }
                    }
                }
                // AOD.DAT is looked for only at the root of the extracted folder; a copy inside a
                // subfolder is not found.
                string AODdatfilepath = unzipFolder + @"\AOD.DAT";
                if (!File.Exists(AODdatfilepath))
                {
                    Log(LogSeverity.Warning, "GetPreloadVersionFromAOD, AOD.DAT is missing");
                    return string.Empty;
                }

                // Take the highest "-2509Q-" text in the file to get the actual version
                string maxPreloadVersion = string.Empty;
                // Matches a dash, one or more digits, Q and a dash; IgnoreCase also accepts a
                // lowercase q. Only the first match on each line is taken.
                string reGx = @"-[0-9]+Q-";
                char[] charsToTrim = { '-' };

                using (var sr = new StreamReader(AODdatfilepath))
                {
                    string myLine;
                    while ((myLine = sr.ReadLine()) != null)
                    {
                        var m = Regex.Match(myLine, reGx, RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            // Trimming the dashes leaves text such as "2509Q"; the Q stays but is
                            // not used by the conversion below.
                            string matchStr = m.Value.Trim(charsToTrim);
                            // The comparison is between strings, not numbers; tags of equal length
                            // such as "2509Q" and "2412Q" order like their numbers. Starting from
                            // empty, the first match always wins.
                            if (string.Compare(matchStr, maxPreloadVersion) > 0)
                            {
                                maxPreloadVersion = matchStr;
                            }
                        }
                    }
                }

                // Example: "2509" (September 2025) becomes "CY" + "25" + "Q" + "3" = CY25Q3. If
                // nothing matched, Substring throws on the empty string, the exception is logged,
                // and empty is returned.
                preloadVersion = "CY" + maxPreloadVersion.Substring(0, 2) + "Q" + (int.Parse(maxPreloadVersion.Substring(2, 2)) + 2) / 3;
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "GetPreloadVersionFromAOD has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "GetPreloadVersionFromAOD end, preloadVersion: " + preloadVersion);
            return preloadVersion;
        }
    }
}
