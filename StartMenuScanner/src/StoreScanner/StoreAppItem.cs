using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace StartMenuScanner.StoreScanner
{
    /// <summary>
    /// A store app: one app entry of a package. IconPath is its logo file in the package.
    /// </summary>
    public class StoreAppItem : AppItem
    {
        public string IconPath { get; set; }

        /// <summary>
        /// One item per Application with an Executable in the package's AppxManifest.xml; a
        /// display name given as a resource reference falls back to the package's.
        /// </summary>
        public static List<StoreAppItem> Create(Windows.ApplicationModel.Package package)
        {
            var items = new List<StoreAppItem>();
            var location = package.InstalledLocation.Path;
            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(location, "AppxManifest.xml"));
            foreach (XmlNode application in manifest.SelectNodes("//*[local-name()='Application'][@Executable]"))
            {
                var visual = application.SelectSingleNode("./*[local-name()='VisualElements']");
                var displayName = visual?.Attributes["DisplayName"]?.Value;
                var logo = visual?.Attributes["Square44x44Logo"]?.Value ?? visual?.Attributes["Square150x150Logo"]?.Value;
                var exe = application.Attributes["Executable"].Value;
                items.Add(new StoreAppItem
                {
                    ProcessName = Path.GetFileNameWithoutExtension(exe),
                    OriginProcessName = Path.GetFileNameWithoutExtension(exe),
                    DisplayName = string.IsNullOrEmpty(displayName) || displayName.StartsWith("ms-resource:") ? package.DisplayName : displayName,
                    TargetPath = Path.Combine(location, exe),
                    IconPath = logo == null ? null : Path.Combine(location, logo),
                });
            }

            return items;
        }
    }
}
