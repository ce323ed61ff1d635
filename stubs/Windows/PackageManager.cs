// Stand-in for the WinRT package manager (Windows.Management.Deployment.PackageManager,
// Windows.ApplicationModel.Package): the installed packages are the folders of %ProgramFiles%\WindowsApps
// that hold an AppxManifest.xml, each named NAME_VERSION_ARCH_RESOURCE_PUBLISHERID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// Every installed package: this stand-in keeps no per-user registrations.
        /// </summary>
        public IEnumerable<ApplicationModel.Package> FindPackages() => FindPackagesForUser(null);

        /// <summary>
        /// userSecurityId is ignored here, so every caller gets the same list. Windows gives only
        /// the packages registered for that user, or for the calling user when the id is empty.
        /// </summary>
        public IEnumerable<ApplicationModel.Package> FindPackagesForUser(string userSecurityId)
        {
            var root = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\WindowsApps");
            return Directory.Exists(root)
                ? Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "AppxManifest.xml"))).Select(d => new ApplicationModel.Package(d))
                : Enumerable.Empty<ApplicationModel.Package>();
        }
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        private readonly XmlDocument _manifest = new XmlDocument();

        public Package(string folder)
        {
            _manifest.Load(Path.Combine(folder, "AppxManifest.xml"));
            var parts = Path.GetFileName(folder).Split('_');
            var version = Version.Parse(parts[1]);
            Id = new PackageId
            {
                Name = parts[0],
                FamilyName = parts[0] + "_" + parts[parts.Length - 1],
                Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)version.Build, Revision = (ushort)version.Revision },
            };
            InstalledLocation = new Storage.StorageFolder { Path = folder };
        }

        public PackageId Id { get; }

        public Storage.StorageFolder InstalledLocation { get; }

        /// <summary>
        /// The manifest text is returned as it stands, so an ms-resource reference is not resolved
        /// to a name as Windows does.
        /// </summary>
        public string DisplayName => Property("DisplayName");

        public bool IsFramework => Property("Framework") == "true";

        public bool IsResourcePackage => Property("ResourcePackage") == "true";

        public IReadOnlyList<AppListEntry> GetAppListEntries() =>
            _manifest.SelectNodes("//*[local-name()='Application']").Cast<XmlNode>()
                .Select(a => new AppListEntry { AppUserModelId = Id.FamilyName + "!" + a.Attributes["Id"]?.Value }).ToList();

        private string Property(string name) =>
            _manifest.SelectSingleNode($"//*[local-name()='Properties']/*[local-name()='{name}']")?.InnerText.Trim();
    }

    public class PackageId
    {
        public string Name { get; set; }

        public string FamilyName { get; set; }

        public PackageVersion Version { get; set; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public class AppListEntry
    {
        public string AppUserModelId { get; set; }
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; set; }
    }
}
