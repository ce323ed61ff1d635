// Stand-in for the vendor's package eligibility types (Evritra.Modern.CoreTypes, Evritra.Modern.Utilities):
// a package's filter applies when the machine property or device tag it names matches its pattern.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models;
using Evritra.Modern.CoreTypes.Models.AppTagList;

namespace Evritra.Modern.CoreTypes.Contracts.SystemInformation
{
    public enum BrandType
    {
        Unknown,
    }

    public enum EnclosureType
    {
        Unknown,
    }

    public class MachineInformation
    {
        public string Manufacturer { get; set; }

        public BrandType Brand { get; set; }

        public string CountryCode { get; set; }

        public string SubBrand { get; set; }

        public string Family { get; set; }

        public string MTM { get; set; }

        public string MT { get; set; }

        public EnclosureType Enclosure { get; set; }

        public string SerialNumber { get; set; }

        public string SKU { get; set; }

        public string BiosDate { get; set; }

        public string BiosVersion { get; set; }

        public string ECVersion { get; set; }

        public string Locale { get; set; }

        public string OperatingSystemVerion { get; set; }

        public string OperatingSystemBitness { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Models
{
    public class Filter
    {
        /// <summary>
        /// A machine property or device tag; a filter without one matches every machine.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("match")]
        public string Match { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Models.AppTagList
{
    public class Tag
    {
        public Tag(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; }
    }

    public class AppAndTagCollection
    {
        public Tag[] Tags { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Services
{
    public static class EligibilityFilter
    {
        public static Filter GetFirstApplicableMatch(IEnumerable<Filter> filters, MachineInformation machine, AppAndTagCollection appsAndTags) =>
            filters?.FirstOrDefault(f => string.IsNullOrEmpty(f.Name) ||
                Regex.IsMatch(ValueOf(f.Name, machine, appsAndTags) ?? string.Empty, f.Match ?? string.Empty, RegexOptions.IgnoreCase));

        private static string ValueOf(string name, MachineInformation machine, AppAndTagCollection appsAndTags) =>
            appsAndTags.Tags.FirstOrDefault(t => t.Key == name)?.Value ??
            typeof(MachineInformation).GetProperty(name)?.GetValue(machine)?.ToString();
    }
}

namespace Evritra.Modern.Utilities.Services
{
    public static class FilterExtensions
    {
        public static bool? GetValueAsBool(this Filter filter) => bool.TryParse(filter.Value, out var value) ? value : (bool?)null;
    }
}
