/*
 * Defines the data shapes the hardware-scan contract exchanges as JSON. Requests cover the
 * pre-scan check, module selection, scan and bad-sector recovery. Responses carry categories with
 * their groups and tests, per-test and per-group results, recovery progress, and the previous scan
 * and its log. The classes hold only data; the three ToJson methods serialize the whole object
 * with JsonConvert. List properties on requests start empty, so a request that omits them
 * deserializes to an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Vantage.HardwareScanLegacy.Contracts
{
    /// <summary>
    /// Has no members; DoScan takes it as a parameter.
    /// </summary>
    public class CLIConfig
    {
    }

    /// <summary>
    /// Has no members; GetScanLog takes it as a parameter.
    /// </summary>
    public class ScanLogConfig
    {
    }

    public class PluginInfo
    {
        public bool LegacyPlugin { get; set; }

        public string PluginVersion { get; set; }
    }

    public class HardwareScanStatusResponse
    {
        public bool IsScanInProgress { get; set; }
    }

    public class Message
    {
        public enum SeverityType
        {
            warning,
            avoidRun,
        }

        public string Id { get; set; }

        public string Description { get; set; }

        public SeverityType Severity { get; set; }
    }

    public enum TestType
    {
        Quick,
        Extended,
        Full,
    }

    /// <summary>
    /// A test as the front end names it in a pre-scan or scan request.
    /// </summary>
    public class TestRequest
    {
        /// <summary>
        /// Id, GroupId and ModuleName together name one test; GroupId and ModuleName match the
        /// fields of the same names on TestResult and GroupResult.
        /// </summary>
        public string Id { get; set; }

        public string GroupId { get; set; }

        public string ModuleName { get; set; }
    }

    public class PreScanInformationRequest
    {
        public List<TestRequest> Tests { get; set; } = new List<TestRequest>();
    }

    public class PreScanInformationResponse
    {
        public List<Message> Messages { get; set; }
    }

    public class ItemsToScanRequest
    {
        /// <summary>
        /// Required.Always makes deserialization throw a JsonSerializationException when TestGroup
        /// is absent or null, instead of silently defaulting to Quick.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public TestType TestGroup { get; set; }

        /// <summary>
        /// This list has no initializer, unlike the other request lists, so it stays null when the
        /// request omits it.
        /// </summary>
        public List<string> Modules { get; set; }
    }

    /// <summary>
    /// Inside this namespace, an unqualified KeyValuePair means this class rather than the generic
    /// struct from System.Collections.Generic. Json.NET builds it through the constructor, matching
    /// key and value to the JSON names.
    /// </summary>
    public class KeyValuePair
    {
        public KeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class InfoSummary
    {
        public string Name { get; set; }

        public string Index { get; set; }

        public string Value { get; set; }
    }

    public class TestInformationSummary
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string GroupID { get; set; }
    }

    /// <summary>
    /// One device within a category: Udi and MetaInformation describe it, and Tests lists what can
    /// run on it.
    /// </summary>
    public class Group
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Udi { get; set; }

        public List<InfoSummary> MetaInformation { get; set; }

        public List<TestInformationSummary> Tests { get; set; }
    }

    /// <summary>
    /// ImageData is a string, so any image travels inside the JSON text.
    /// </summary>
    public class CategoryInformation
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string Module { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public string ImageData { get; set; }

        public List<Group> Groups { get; set; }
    }

    public class ItemsToScanResponse
    {
        public List<KeyValuePair> MapContractName { get; set; }

        public List<CategoryInformation> CategoryInformation { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public class ScanRequest
    {
        public List<TestRequest> Tests { get; set; } = new List<TestRequest>();
    }

    public class DoScanRequest
    {
        public List<ScanRequest> Requests { get; set; } = new List<ScanRequest>();
    }

    /// <summary>
    /// CLIParser.ParseResult turns the tool's result words into these by name, for example "fail"
    /// into Fail; a word matching no name gives NotTested.
    /// </summary>
    public enum TestResultType
    {
        NotTested,
        NotStarted,
        Testing,
        Pass,
        Fail,
        Cancelled,
        NonFixable,
    }

    public class TestResult
    {
        public string Id { get; set; }

        public string ModuleName { get; set; }

        public string Description { get; set; }

        public TestResultType Result { get; set; }

        public int PercentageComplete { get; set; }

        public long EllappsedMilliseconds { get; set; }
    }

    public class GroupResult
    {
        public string Id { get; set; }

        public string ModuleName { get; set; }

        public string ResultCode { get; set; }

        public string ResultDescription { get; set; }

        public List<TestResult> TestResults { get; set; } = new List<TestResult>();
    }

    /// <summary>
    /// One pass of a scan: CurrentLoop counts the pass, and GroupResults holds each group's
    /// per-test outcomes.
    /// </summary>
    public class ScanResponse
    {
        public int CurrentLoop { get; set; }

        public int PercentageComplete { get; set; }

        public List<GroupResult> GroupResults { get; set; }
    }

    /// <summary>
    /// The whole scan: its overall code and percentage, plus one ScanResponse per pass in
    /// Responses.
    /// </summary>
    public class DoScanResponse
    {
        public DateTime StartDate { get; set; }

        public string FinalResultCode { get; set; }

        public string ResultDescription { get; set; }

        public int PercentageComplete { get; set; }

        public List<ScanResponse> Responses { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public class CancelScanResponse
    {
        public string CancelStatus { get; set; }
    }

    public class RecoverBadSectorsRequest
    {
        public List<string> Devices { get; set; } = new List<string>();
    }

    /// <summary>
    /// One device's recovery: Status uses the same result type as tests, and the three long
    /// counters keep large sector counts without overflow.
    /// </summary>
    public class RecoverBadSectorsResponse
    {
        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public TestResultType Status { get; set; }

        public int PercentageComplete { get; set; }

        public string ElapsedTime { get; set; }

        public long NumberOfSectors { get; set; }

        public long NumberOfBadSectors { get; set; }

        public long NumberOfNonFixedSectors { get; set; }
    }

    public class DoRecoverBadSectorsResponse
    {
        public List<RecoverBadSectorsResponse> Devices { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// The groups and tests of the last finished scan, read back from the diagnostics tool's log.
    /// </summary>
    public class PreviousResults
    {
        /// <summary>
        /// The camelCase property names set the JSON names directly, without attributes.
        /// </summary>
        public bool hasPreviousResults { get; set; }

        public DateTime startDate { get; set; }

        public string finalResultCode { get; set; }

        public List<GroupResult> modulesResults { get; set; } = new List<GroupResult>();
    }

    /// <summary>
    /// The diagnostics tool's log lines of the last finished scan.
    /// </summary>
    public class ScanLog
    {
        public DateTime StartDate { get; set; }

        public List<string> Lines { get; set; } = new List<string>();
    }
}
