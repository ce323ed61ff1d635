/*
 * Keeps the add-in's persistent state. The settings class implements IAddinSettingsManager over
 * string values in one registry key under HKLM. ResourceCacheManager stores the listed categories
 * as a JSON file under ProgramData. HypothesisService reads a test list from the same registry key
 * and strips those tests from a category. Registry reads of missing data return null, and writes
 * create the key when it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.HardwareScanPluginLegacy.Services;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Evritra.Vantage.HardwareScanLegacy.LSCWrapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.HardwareScanPluginLegacy.Services
{
    /// <summary>
    /// Settings the scan code reads and writes; DiagLog uses GetLastScanDate as the name of a log
    /// run key.
    /// </summary>
    public interface IAddinSettingsManager
    {
        string GetLastScanDate();

        void SetLastScanDate(string date);

        void ClearSavedRBSDevicesSupported();

        void SetRBSDevicesSupported(string devices);
    }
}

namespace Evritra.Vantage.HardwareScanPluginLegacy.Services
{
    /// <summary>
    /// The add-in's settings, kept in HKLM\SOFTWARE\CALTETIX\HardwareScan.
    /// </summary>
    public class VantageServiceSettingsUtils : IAddinSettingsManager
    {
        public const string KeyPath = @"SOFTWARE\CALTETIX\HardwareScan";

        public string GetLastScanDate() => Get("LastScanDate");

        public void SetLastScanDate(string date) => Set("LastScanDate", date);

        public void ClearSavedRBSDevicesSupported()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // false means a missing value is no error.
                key.DeleteValue("RBSDevicesSupported", false);
            }
        }

        public void SetRBSDevicesSupported(string devices) => Set("RBSDevicesSupported", devices);

        /// <summary>
        /// Returns null when the key or value is missing or the value is not a string.
        /// </summary>
        public static string Get(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name) as string;
            }
        }

        private static void Set(string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // Null is stored as an empty string, since SetValue rejects null.
                key.SetValue(name, value ?? string.Empty);
            }
        }
    }
}

namespace Evritra.Vantage.HardwareScanLegacy.Services
{
    using Evritra.Vantage.HardwareScanPluginLegacy.Services;

    /// <summary>
    /// Keeps the categories of the last listing in %ProgramData%\CALTETIX\HardwareScan\HardwareResourcesCache.
    /// </summary>
    public class ResourceCacheManager
    {
        /// <summary>
        /// %PROGRAMDATA% is expanded once, when the type is loaded.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(
            Environment.ExpandEnvironmentVariables("%PROGRAMDATA%"), "CALTETIX", "HardwareScan", "HardwareResourcesCache", "resources.json");

        public ResourceCacheManager(IAddinSettingsManager addinSettingsManager)
        {
        }

        /// <summary>
        /// Throws when the file is missing or unreadable; the write below catches its errors, this
        /// read does not.
        /// </summary>
        public List<CategoryInformation> GetCategoryInformationFromCache() =>
            JsonConvert.DeserializeObject<List<CategoryInformation>>(File.ReadAllText(CacheFile));

        public void WriteCacheInformation(List<CategoryInformation> categories)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists; any failure is logged and
                // swallowed, leaving the earlier file or none.
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                File.WriteAllText(CacheFile, JsonConvert.SerializeObject(categories));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Log(LogUtil.Logger.Level.Error, "WriteCacheInformation: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Hides the tests whose short names the hypothesis lists (value TestsToHide of the add-in's
    /// settings, ';'-separated).
    /// </summary>
    public class HypothesisService
    {
        /// <summary>
        /// Empty until LoadTestsToHideFromHypothesis runs, so hiding before loading removes no
        /// tests.
        /// </summary>
        private List<string> _testsToHide = new List<string>();

        public void LoadTestsToHideFromHypothesis()
        {
            // A missing value gives an empty list; empty pieces, as in "a;;b", are dropped.
            _testsToHide = (VantageServiceSettingsUtils.Get("TestsToHide") ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void HideTestBasedOnHypothesis(CategoryInformation category)
        {
            foreach (var group in category.Groups)
            {
                // A test whose id yields no information gives null, which the split list never
                // holds, so that test is kept.
                group.Tests.RemoveAll(t => _testsToHide.Contains(TestInformation.FromLSCOutputLine(t.Id)?.ShortParameter));
            }

            // Groups left with no tests are dropped, also those that were empty before.
            category.Groups.RemoveAll(g => g.Tests.Count == 0);
        }
    }
}
