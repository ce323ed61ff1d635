using Logging;
using StartMenuScanner.StartMenuScanner;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace StartMenuScanner.StoreScanner
{
    /// <summary>
    /// Singleton that lists the desktop apps of the Start Menu's shortcuts, for all users and the
    /// current user, and renders their icons into the icon folder.
    /// </summary>
    public class DesktopAppMgr
    {
        List<DesktopAppItem> _apps = new List<DesktopAppItem>();

        public static DesktopAppMgr Instanse { get; } = new DesktopAppMgr();

        public Task CacheAppList()
        {
            return Task.Run(() =>
            {
                ScanApps();
                GenerateAppIcons();
            });
        }

        /// <summary>
        /// Shortcuts whose target is not an .exe are left out.
        /// </summary>
        void ScanApps()
        {
            var apps = new List<DesktopAppItem>();
            foreach (var dir in new[] { EnvironmentPath.AllUserStartMenuProgramsDir, EnvironmentPath.UserStartMenuProgramsDir })
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                foreach (var file in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    var target = WinShortcut.ParseShortcut(file)?.TargetPath;
                    if (target == null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    apps.Add(new DesktopAppItem
                    {
                        ProcessName = Path.GetFileNameWithoutExtension(target),
                        OriginProcessName = Path.GetFileNameWithoutExtension(target),
                        DisplayName = Path.GetFileNameWithoutExtension(file),
                        TargetPath = target,
                    });
                }
            }

            _apps = apps;
            Logger.Log(Logger.LogSeverity.Info, $"DesktopAppMgr ScanApps found {apps.Count}");
        }

        void GenerateAppIcons()
        {
            Directory.CreateDirectory(EnvironmentPath.AppIconsDir);
            foreach (var app in _apps)
            {
                var iconName = app.ProcessName + ".png";
                // The icon is saved by native code, which takes the platform's separators only.
                var pngName = Path.Combine(EnvironmentPath.AppIconsDir, iconName).Replace('\\', Path.DirectorySeparatorChar);
                if (StoreAppMgr.FileIconToPng(app.TargetPath, 0, pngName))
                {
                    app.MetroIconPath = iconName;
                }
            }
        }

        public List<AppItem> GetAppsInfo()
        {
            return _apps.Cast<AppItem>().ToList();
        }
    }
}
