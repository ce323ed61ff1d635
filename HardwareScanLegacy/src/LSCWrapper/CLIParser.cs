/*
 * Turns the diagnostics tool's text output into objects. CLIParser splits each line into an event
 * name and KEY=VALUE fields, cuts list output into modules, builds Resources with their
 * TestInformation, and lists the devices whose bad sectors can be recovered. RunningDiagnostic,
 * DiagnosticSuite and BadSectorsSuite hold state and are fed one parsed line at a time through
 * update; each skips events that are not its own. Lines must arrive in output order, because each
 * Begin event resets what the matching End event completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evritra.Vantage.HardwareScanLegacy.Contracts;

namespace Evritra.Vantage.HardwareScanLegacy.LSCWrapper
{
    /// <summary>
    /// A device the diagnostics tool lists, with its properties (name, index) and tests.
    /// </summary>
    public class Resources
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Udi { get; set; }

        /// <summary>
        /// The key is (Name, Index), so a repeated pair overwrites the earlier value.
        /// </summary>
        public Dictionary<Tuple<string, string>, string> Properties { get; set; } = new Dictionary<Tuple<string, string>, string>();

        public List<TestInformation> TestList { get; set; } = new List<TestInformation>();
    }

    public class TestInformation
    {
        public string OriginalValue { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DiagnosticId { get; set; }

        public string ShortParameter { get; set; }

        public string Supported { get; set; }

        public string ModuleName { get; set; }

        public string GroupId { get; set; }

        /// <summary>
        /// Every field is a string, so assigning to the copy's fields never affects the original.
        /// </summary>
        public TestInformation ShallowCopy() => (TestInformation)MemberwiseClone();

        /// <summary>
        /// Reads a test line (see CLIParser); null when the line is none.
        /// </summary>
        public static TestInformation FromLSCOutputLine(string line)
        {
            // Splits on both ":::" and ".", so "K:::R:::1.4.qk.1" gives six tokens: K, R, 1, 4,
            // qk, 1. A resource or short name that contains a dot yields more than six tokens, and
            // the line is rejected.
            var tokens = line?.Trim().Split(new[] { ":::", "." }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens == null || tokens.Length != 6)
            {
                return null;
            }

            // Tokens 0 and 1 survive only inside OriginalValue. Name, Description, ModuleName and
            // GroupId stay null here, and ParseListDevices fills only Name and Description.
            return new TestInformation
            {
                OriginalValue = line.Trim(),
                DiagnosticId = tokens[2],
                Id = tokens[3],
                ShortParameter = tokens[4],
                Supported = tokens[5],
            };
        }
    }
}

namespace Evritra.Vantage.HardwareScanLegacy.LSCWrapper.CLILogParser
{
    /// <summary>
    /// Reads the diagnostics tool's output: one record a line, EVENT|KEY=VALUE|KEY=VALUE...
    /// - list MODULE...: BeginModule|Name=M, then per device Resource|Id|Name|Udi, Property|Name|Index|Value
    ///   and Test|Line=TESTLINE|Name|Description, then EndModule|Name=M.
    ///   TESTLINE is KEY:::RESOURCE:::DIAGNOSTICID.ID.SHORTNAME.SUPPORTED (DIAGNOSTICID 1 quick, 2 extended;
    ///   SUPPORTED 1 or 0).
    /// - run: per device BeginDiagSuite|Name=M|Resource|Progress, per test BeginDiag, Diag and
    ///   EndDiag|Id|Progress|SuiteProgress (EndDiag with Result=pass, fail or cancelled), then
    ///   EndDiagSuite|Name|Resource|Progress|ResultCode|AnyFailedTest (001 when no test failed); last
    ///   EndRun|FinalResultCode.
    /// - rbs-list: Device|Id|Name. rbs-recover: banner lines, then per device (N its place in the request)
    ///   BeginRecover|Device=N|Name, Recover and EndRecover|Device|Progress|TimeSpent|ReadSectors|BadSectors|NonFixedSectors
    ///   (EndRecover with Result).
    /// </summary>
    public sealed class CLIParser
    {
        public static CLIParser Instance { get; } = new CLIParser();

        public Dictionary<string, T> ParseLine<T>(string line)
        {
            // A null line becomes "", and Split always returns at least one part, so parts[0]
            // exists and Event is "" for an empty line.
            var parts = (line ?? "").Trim().Split('|');
            // For T = string, ChangeType returns the text unchanged. For other types it parses the
            // text and throws when it can't, for example T = int with "Resource".
            var fields = new Dictionary<string, T> { { "Event", (T)Convert.ChangeType(parts[0], typeof(T)) } };
            // Parts with no '=' or starting with '=' are skipped. A value is cut at the first '=',
            // so "Line=a=b" stores "a=b" under Line, and a repeated key keeps its last value.
            foreach (var part in parts.Skip(1).Where(p => p.IndexOf('=') > 0))
            {
                var value = part.Substring(part.IndexOf('=') + 1);
                fields[part.Substring(0, part.IndexOf('='))] = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }

            return fields;
        }

        public Dictionary<string, string> ParseBadSectorsLine(string line) => ParseLine<string>(line);

        /// <summary>
        /// The output of each module, from its BeginModule line to its EndModule line.
        /// </summary>
        public List<string> ParseSeparateModules(string output)
        {
            var modules = new List<string>();
            foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines before the first BeginModule are dropped. A line after an EndModule, but
                // before the next BeginModule, is appended to the module that just ended.
                var record = ParseLine<string>(line)["Event"];
                if (record == "BeginModule")
                {
                    // Neither the BeginModule line nor the EndModule line is kept.
                    // "BeginModule|Name=A", "Resource|Id=1", "EndModule|Name=A" gives
                    // ["Resource|Id=1\n"].
                    modules.Add("");
                }
                else if (record != "EndModule" && modules.Count > 0)
                {
                    modules[modules.Count - 1] += line + "\n";
                }
            }

            return modules;
        }

        public List<Resources> ParseListDevices(string moduleOutput)
        {
            var devices = new List<Resources>();
            // The newline that ParseSeparateModules adds leaves a trailing empty string; it parses
            // to Event "", which matches no case, and ParseLine's Trim also strips any '\r'.
            foreach (var fields in moduleOutput.Split('\n').Select(ParseLine<string>))
            {
                switch (fields["Event"])
                {
                    case "Resource":
                        // Indexing a missing field throws KeyNotFoundException, so a Resource line
                        // must carry Id, Name and Udi.
                        devices.Add(new Resources { Id = fields["Id"], DisplayName = fields["Name"], Udi = fields["Udi"] });
                        break;
                    case "Property":
                        // Property and Test lines need an earlier Resource line in the same
                        // module; Last() throws on an empty list and otherwise attaches the line
                        // to the newest device.
                        devices.Last().Properties[Tuple.Create(fields["Name"], fields["Index"])] = fields["Value"];
                        break;
                    case "Test":
                        // A test line that FromLSCOutputLine rejects is dropped without a log
                        // entry.
                        var test = TestInformation.FromLSCOutputLine(fields["Line"]);
                        if (test != null)
                        {
                            test.Name = fields["Name"];
                            test.Description = fields["Description"];
                            devices.Last().TestList.Add(test);
                        }

                        break;
                }
            }

            return devices;
        }

        /// <summary>
        /// (id, name) of each device whose bad sectors can be recovered.
        /// </summary>
        public List<Tuple<string, string>> ParseGetDevicesRecoverBadSector(string output) =>
            output.Split('\n').Select(ParseLine<string>).Where(f => f["Event"] == "Device")
                .Select(f => Tuple.Create(f["Id"], f["Name"])).ToList();

        /// <summary>
        /// The tool's result word as a result: "pass" is Pass; NotTested when it names none.
        /// </summary>
        public static TestResultType ParseResult(string word) =>
            Enum.TryParse(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word ?? ""), out TestResultType result) ? result : TestResultType.NotTested;

        /// <summary>
        /// Returns current when the field is absent. A field that is present but not a whole number
        /// makes long.Parse throw.
        /// </summary>
        internal static long Number(Dictionary<string, string> fields, string name, long current) =>
            fields.TryGetValue(name, out var value) ? long.Parse(value, CultureInfo.InvariantCulture) : current;
    }

    /// <summary>
    /// Follows the test that is currently running. TestId stays "-1" until the first BeginDiag,
    /// Diag or EndDiag line arrives.
    /// </summary>
    public class RunningDiagnostic
    {
        public enum RunningState
        {
            Null,
            Running,
            Ended,
        }

        public RunningState State { get; private set; }

        public string TestId { get; set; } = "-1";

        public int Progress { get; private set; }

        public string ResultString { get; private set; } = "";

        public void update(Dictionary<string, string> line)
        {
            switch (line["Event"])
            {
                case "BeginDiag":
                case "Diag":
                    State = RunningState.Running;
                    ResultString = "";
                    break;
                case "EndDiag":
                    State = RunningState.Ended;
                    // The raw result word is kept as it is, not converted to TestResultType.
                    ResultString = line["Result"];
                    break;
                default:
                    // Returning here skips the Id read below, so other events need not carry Id.
                    return;
            }

            TestId = line["Id"];
            // A line without Progress keeps the previous value.
            Progress = (int)CLIParser.Number(line, "Progress", Progress);
        }
    }

    /// <summary>
    /// Follows one device's suite. Its Progress comes from the SuiteProgress field of test lines,
    /// and from Progress only on the suite's begin and end lines.
    /// </summary>
    public class DiagnosticSuite
    {
        public enum RunningState
        {
            Null,
            Running,
            Ended,
        }

        public RunningState State { get; private set; }

        public string Name { get; private set; } = "";

        public int Progress { get; private set; }

        public string ResultCode { get; set; } = "";

        public string AnyFailedTest { get; private set; }

        public string FinalResultCode { get; private set; }

        public void update(Dictionary<string, string> line)
        {
            switch (line["Event"])
            {
                case "BeginDiagSuite":
                    State = RunningState.Running;
                    Name = line["Name"];
                    // AnyFailedTest is cleared, so a suite that is still running reports null
                    // until its EndDiagSuite arrives.
                    AnyFailedTest = null;
                    // The fallback is 0 rather than the previous value, so a new suite never
                    // starts with the last suite's progress.
                    Progress = (int)CLIParser.Number(line, "Progress", 0);
                    break;
                case "BeginDiag":
                case "Diag":
                case "EndDiag":
                    Progress = (int)CLIParser.Number(line, "SuiteProgress", Progress);
                    break;
                case "EndDiagSuite":
                    State = RunningState.Ended;
                    Progress = (int)CLIParser.Number(line, "Progress", Progress);
                    // ResultCode and AnyFailedTest are read by indexer, so EndDiagSuite must carry
                    // both fields; AnyFailedTest is "001" when no test failed.
                    ResultCode = line["ResultCode"];
                    AnyFailedTest = line["AnyFailedTest"];
                    break;
                case "EndRun":
                    // EndRun changes only FinalResultCode, so State stays Ended from the last
                    // suite, and no later Begin clears this value.
                    FinalResultCode = line["FinalResultCode"];
                    break;
            }
        }
    }

    /// <summary>
    /// Follows the device being recovered. CurrentDeviceInRecover stays -1 until the first
    /// BeginRecover, and after that holds the device's place in the request.
    /// </summary>
    public class BadSectorsSuite
    {
        public enum RunningState
        {
            Null,
            Running,
            Ended,
        }

        public RunningState State { get; private set; }

        public int CurrentDeviceInRecover { get; private set; } = -1;

        public string CurrentDeviceName { get; private set; }

        public int Progress { get; private set; }

        public string TimeSpent { get; private set; }

        public long ReadSectors { get; private set; }

        public long BadSectors { get; private set; }

        public long NonFixedSectors { get; private set; }

        public TestResultType Status { get; private set; } = TestResultType.NotStarted;

        public void update(Dictionary<string, string> line)
        {
            switch (line["Event"])
            {
                case "BeginRecover":
                    State = RunningState.Running;
                    // int.Parse throws when the Device field is missing or not a number.
                    CurrentDeviceInRecover = int.Parse(line["Device"]);
                    CurrentDeviceName = line["Name"];
                    Status = TestResultType.Testing;
                    // The counters are zeroed so a new device doesn't start with the previous
                    // device's counts.
                    ReadSectors = BadSectors = NonFixedSectors = 0;
                    TimeSpent = null;
                    break;
                case "Recover":
                    // A Recover line changes nothing in this switch; it reaches only the shared
                    // field updates below.
                    break;
                case "EndRecover":
                    State = RunningState.Ended;
                    // ParseResult title-cases the word, so "fail" becomes Fail. "PASS" stays as it
                    // is and, like any word that is not an enum name, gives NotTested.
                    Status = CLIParser.ParseResult(line["Result"]);
                    break;
                default:
                    return;
            }

            // Unlike the other fields, Progress falls back to 0, so a Recover line without
            // Progress resets it to 0.
            Progress = (int)CLIParser.Number(line, "Progress", 0);
            // TimeSpent keeps its last value when a line omits it; it is cleared only on
            // BeginRecover.
            TimeSpent = line.TryGetValue("TimeSpent", out var time) ? time : TimeSpent;
            ReadSectors = CLIParser.Number(line, "ReadSectors", ReadSectors);
            BadSectors = CLIParser.Number(line, "BadSectors", BadSectors);
            NonFixedSectors = CLIParser.Number(line, "NonFixedSectors", NonFixedSectors);
        }
    }
}
