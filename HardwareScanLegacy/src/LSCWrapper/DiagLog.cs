/*
 * Reads one run of the diagnostics tool back from the registry and turns it into results. DiagLog
 * picks the run key, either the name saved as the last scan date or the name that sorts last, and
 * loads its start time and lines. DiagLogConvert parses each line into fields, feeds it through a
 * suite and a running-test tracker, and builds groups and tests from the BeginDiagSuite, EndDiag
 * and EndDiagSuite events. DiagLogConvertScanLog returns the raw lines instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evritra.HardwareScanPluginLegacy.Services;
using Evritra.Vantage.HardwareScanLegacy.Contracts;
using Microsoft.Win32;

namespace Evritra.Vantage.HardwareScanLegacy.LSCWrapper.CLILogParser.Log
{
    /// <summary>
    /// The diagnostics tool's log of a run: HKLM\SOFTWARE\CALTETIX\HardwareDiagnostics\Log\START, START
    /// the run's start (yyyyMMddHHmmss), with values StartDate (UTC, round-trip format) and Lines (what
    /// the run printed).
    /// </summary>
    public class DiagLog
    {
        public const string KeyPath = @"SOFTWARE\CALTETIX\HardwareDiagnostics\Log";

        private readonly IAddinSettingsManager _addinSettingsManager;

        public DiagLog(IAddinSettingsManager addinSettingsManager)
        {
            _addinSettingsManager = addinSettingsManager;
        }

        /// <summary>
        /// The run's key name, set only when a run was found.
        /// </summary>
        public string RegistryStartDateFormat { get; private set; }

        /// <summary>
        /// Stays default(DateTime) until a run is read.
        /// </summary>
        public DateTime UtcStartDateAndTime { get; private set; }

        /// <summary>
        /// Empty, never null, when no run is found or the run has no Lines value.
        /// </summary>
        public List<string> Lines { get; private set; } = new List<string>();

        /// <summary>
        /// Reads the newest run, or the run of the last scan date.
        /// </summary>
        public void ParseLastExecution(bool ofLastScanDate)
        {
            using (var log = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                // Key names are fixed-width digit strings, so sorting them as text orders them by
                // time and the last one is the newest.
                var name = ofLastScanDate ? _addinSettingsManager.GetLastScanDate() : log?.GetSubKeyNames().OrderBy(n => n).LastOrDefault();
                // A missing log key, an empty name or a missing run key leaves every property at
                // its earlier value.
                using (var run = string.IsNullOrEmpty(name) ? null : log?.OpenSubKey(name))
                {
                    if (run != null)
                    {
                        RegistryStartDateFormat = name;
                        // RoundtripKind keeps the kind the string carries, so a value ending in Z
                        // stays UTC; a missing StartDate makes Parse throw.
                        UtcStartDateAndTime = DateTime.Parse((string)run.GetValue("StartDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        // A missing Lines value becomes an empty list.
                        Lines = ((string[])run.GetValue("Lines") ?? new string[0]).ToList();
                    }
                }
            }
        }
    }

    public class DiagLogConvert
    {
        private readonly IAddinSettingsManager _addinSettingsManager;

        public DiagLogConvert(IAddinSettingsManager addinSettingsManager)
        {
            _addinSettingsManager = addinSettingsManager;
        }

        /// <summary>
        /// The groups and tests of the last scan's run, as its log tells them.
        /// </summary>
        public PreviousResults PreviousResultObject()
        {
            var log = new DiagLog(_addinSettingsManager);
            // true reads the run named by the last scan date, not the newest run.
            log.ParseLastExecution(true);
            var results = new PreviousResults { startDate = log.UtcStartDateAndTime };
            var suite = new DiagnosticSuite();
            var diag = new RunningDiagnostic();
            GroupResult group = null;
            // suite and diag update from every line before the switch reads them, so the EndDiag
            // case sees the finished test's values.
            foreach (var line in log.Lines.Select(CLIParser.Instance.ParseLine<string>))
            {
                suite.update(line);
                diag.update(line);
                switch (line["Event"])
                {
                    case "BeginDiagSuite":
                        // Starts a new current group keyed by the resource; tests and the result
                        // code go to it until the next BeginDiagSuite.
                        results.modulesResults.Add(group = new GroupResult { Id = line["Resource"], ModuleName = suite.Name.ToLowerInvariant() });
                        break;
                    case "EndDiag":
                        // Needs a BeginDiagSuite earlier in the log, since group is null until
                        // then.
                        group.TestResults.Add(new TestResult
                        {
                            Id = diag.TestId,
                            ModuleName = group.ModuleName,
                            PercentageComplete = diag.Progress,
                            Result = CLIParser.ParseResult(diag.ResultString),
                        });
                        break;
                    case "EndDiagSuite":
                        group.ResultCode = suite.ResultCode;
                        break;
                }
            }

            results.finalResultCode = suite.FinalResultCode;
            // False when the run has no BeginDiagSuite, also when no run was found.
            results.hasPreviousResults = results.modulesResults.Count > 0;
            return results;
        }
    }

    public class DiagLogConvertScanLog
    {
        private readonly IAddinSettingsManager _addinSettingsManager;

        public DiagLogConvertScanLog(IAddinSettingsManager addinSettingsManager)
        {
            _addinSettingsManager = addinSettingsManager;
        }

        /// <summary>
        /// The lines are returned as read, unparsed; StartDate is default when no run matches.
        /// </summary>
        public ScanLog ScanLogObject(ScanLogConfig scanLogConfig)
        {
            var log = new DiagLog(_addinSettingsManager);
            log.ParseLastExecution(true);
            return new ScanLog { StartDate = log.UtcStartDateAndTime, Lines = log.Lines };
        }
    }
}
