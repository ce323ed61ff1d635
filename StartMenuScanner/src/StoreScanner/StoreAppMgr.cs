/*
 * Builds a cached list of the current user's packaged (Store) apps and copies each app's logo into
 * an icons folder, reached through a lazily created singleton. CacheAppList runs ScanApps and then
 * GenerateAppIcons on one thread-pool task. ScanApps fills _apps, GenerateAppIcons sets
 * MetroIconPath on the entries whose logo was copied, and GetAppsInfo projects _apps into AppItem
 * records. Before any successful scan, GetAppsInfo returns an empty list. The static helpers
 * render shell icons of files or folders into transparent PNGs.
 */
using Logging;
using Newtonsoft.Json;
using StartMenuScanner.StartMenuScanner;
using Windows.Management.Deployment;

using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Drawing.Imaging;
using Microsoft.Win32;
using static Logging.Logger;

namespace StartMenuScanner.StoreScanner
{
    public class StoreAppMgr
    {
        /// <summary>
        /// Null until a scan finds packages; later scans clear and reuse it.
        /// </summary>
        List<StoreAppItem> _apps;

        /// <summary>
        /// Both steps run in sequence on one task, because icon generation reads the list the scan
        /// has just built.
        /// </summary>
        public Task CacheAppList()
        {
            return Task.Run(() =>
           {
               ScanApps();
               GenerateAppIcons();
           });
        }

        void ScanApps()
        {
            List<Windows.ApplicationModel.Package> packages = FindPackagesForCurrentUser();

            // When the lookup fails (null) or finds nothing, _apps keeps its previous contents.
            if (packages != null && packages.Count > 0)
            {
                if (_apps == null)
                {
                    _apps = new List<StoreAppItem>();
                }
                _apps.Clear();

                foreach (Windows.ApplicationModel.Package p in packages)
                {
                    try
                    {
                        // This call comes before the framework check, so if it throws, the package
                        // is skipped through the catch below.
                        var listEntries = p.GetAppListEntries();

                        if (p.IsFramework || p.IsResourcePackage)
                        {
                            continue;
                        }

                        // One package can yield several items, and each is added.
                        List<StoreAppItem> appItems = StoreAppItem.Create(p);

                        if (appItems.Count > 0)
                        {
                            foreach (StoreAppItem appItem in appItems)
                            {
                                int count = _apps.Where(v => v.OriginProcessName == appItem.OriginProcessName).Count();
                                _apps.Add(appItem);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per package, so one bad package does not end the scan.
                        Logger.Log(LogSeverity.Error, "App Create Has an Exception " + ex.Message);
                    }
                }
            }
        }

        List<Windows.ApplicationModel.Package> FindPackagesForCurrentUser()
        {
            var pkgMgr = new PackageManager();
            List<Windows.ApplicationModel.Package> pkgs = null;
            try
            {
                WindowsIdentity principal = WindowsIdentity.GetCurrent();
                // Packages are looked up by the SID of the account the process runs as.
                string sid = principal.User.ToString();
                pkgs = pkgMgr.FindPackagesForUser(sid).ToList();
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "FindPackagesForCurrentUser failed, error<" + e.Message + ">");
            }
            Logger.Log(LogSeverity.Info, "FindPackagesForCurrentUser end...");

            // Null after a failure, which ScanApps treats the same as no packages.
            return pkgs;
        }

        void GenerateAppIcons()
        {
            Logger.Log(LogSeverity.Info, "GenerateAppIcons begin.");
            Directory.CreateDirectory(EnvironmentPath.AppIconsDir);

            using (var sysWow64Redirct = new SysWow64Redirct())
            {
                // Turns off WOW64 file-system redirection while the logo paths are read, then
                // turns it back on before the using block disposes the helper.
                bool sysWow64Disabled = sysWow64Redirct.Disable();
                for (int i = 0; _apps != null && i < _apps.Count; i++)
                {
                    // The file name comes from ProcessName; for example, "Calc" gives "Calc.png".
                    // Two apps with the same ProcessName write the same file, and the later copy
                    // wins.
                    string iconName = _apps[i].ProcessName + ".png";
                    string outfile = EnvironmentPath.AppIconsDir + "\\" + iconName;
                    bool ret = false;

                    if (File.Exists(_apps[i].IconPath))
                    {
                        ret = CopyLogoFile(outfile, _apps[i].IconPath);
                    }

                    if (ret)
                    {
                        // Only the file name is stored, relative to AppIconsDir; on failure the
                        // previous value is left as it was.
                        _apps[i].MetroIconPath = iconName;
                    }
                }

                sysWow64Disabled = sysWow64Redirct.Enable();
            }
        }

        public static bool FileIconToPng(string fileName, int iconIndex, string pngName, int width = 32, int height = 32)
        {
            // Empty names, or a target equal to the source (ignoring case), return false without
            // touching either file.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(pngName) || string.Compare(fileName, pngName, true) == 0)
            {
                return false;
            }

            bool saved = false;
            Bitmap bitmap = null;
            Graphics graphics = null;
            Icon icon = null;
            try
            {
                // Tries three icon sources in turn. If all return null, DrawIcon throws, the catch
                // logs it, and false is returned.
                icon = SystemIcon.GetIconByIndex(fileName, iconIndex);
                if (icon == null)
                {
                    icon = Icon.ExtractAssociatedIcon(fileName);
                }

                if (icon == null)
                {
                    icon = SystemIcon.GetIcon(fileName, true);
                }

                bitmap = new Bitmap(width, height);
                graphics = Graphics.FromImage(bitmap);
                // Clearing to fully transparent keeps any area the icon does not cover transparent
                // in the PNG.
                graphics.Clear(Color.FromArgb(0, 0, 0, 0));

                // The icon is scaled to width by height, 32x32 by default.
                graphics.DrawIcon(icon, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(pngName, System.Drawing.Imaging.ImageFormat.Png);

                saved = true;
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "FileIconToPng Has an Exception " + e.Message);
            }
            finally
            {
                if (bitmap != null)
                    bitmap.Dispose();
                if (graphics != null)
                    graphics.Dispose();
                if (icon != null)
                    icon.Dispose();
            }

            return saved;
        }

        public static bool DirIconToPng(string dirName, string pngName, int width = 32, int height = 32)
        {
            // Uses the same input checks as FileIconToPng.
            if (string.IsNullOrEmpty(dirName) || string.IsNullOrEmpty(pngName) || string.Compare(dirName, pngName, true) == 0)
            {
                return false;
            }

            bool saved = false;
            Bitmap bitmap = null;
            Graphics graphics = null;
            try
            {
                Icon icon = SystemIcon.GetDirectoryIcon(dirName, true);
                // A null icon skips drawing, and false is returned with no file written.
                if (icon != null)
                {
                    bitmap = new Bitmap(width, height);
                    graphics = Graphics.FromImage(bitmap);
                    graphics.Clear(Color.FromArgb(0, 0, 0, 0));

                    graphics.DrawIcon(icon, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(pngName, System.Drawing.Imaging.ImageFormat.Png);

                    saved = true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "DirIconToPng Has an Exception " + e.Message);
            }
            finally
            {
                if (bitmap != null)
                    bitmap.Dispose();
                if (graphics != null)
                    graphics.Dispose();
            }

            return saved;
        }

        /// <summary>
        /// Returns true unless deleting the old file or copying throws; a missing source counts as
        /// a failure.
        /// </summary>
        public static bool CopyLogoFile(string destFile, string srcFileFullPath)
        {
            bool ret = true;

            try
            {
                if (File.Exists(destFile))
                    File.Delete(destFile);

                File.Copy(srcFileFullPath, destFile, true);
            }
            catch (Exception e)
            {
                ret = false;
                Logger.Log(LogSeverity.Error, "CopyLogoFile failed, error<" + e.Message + ">");
            }

            return ret;
        }

        static StoreAppMgr _instanse;

        /// <summary>
        /// The instance is created on first access and reused after that.
        /// </summary>
        public static StoreAppMgr Instanse
        {
            get
            {
                if (_instanse == null)
                {
                    _instanse = new StoreAppMgr();
                }

                return _instanse;
            }
        }

        public List<AppItem> GetAppsInfo()
        {
            Logger.Log(LogSeverity.Info, "SaveAppsInfo begin.");
            List<AppItem> appItems = new List<AppItem>();

            try
            {
                // Each entry becomes a new AppItem. If _apps is still null, Select throws, the
                // empty catch swallows the error, and the empty list is returned.
                appItems = _apps.Select(v => new AppItem()
                {
                    ProcessName = v.ProcessName,
                    OriginProcessName = v.OriginProcessName,
                    DisplayName = v.DisplayName,
                    TargetPath = v.TargetPath,
                    MetroIconPath = v.MetroIconPath
                }).ToList();
            }
            catch (Exception e)
            {
            }

            return appItems;
        }
    }
}
