/*
 * Collects .lnk and .url shortcuts from a folder tree into a caller's list of DesktopStartAppItem
 * records. Each shortcut is resolved through WinShortcut.ParseShortcut, and only shortcuts with a
 * target path are kept. Every record stores the shortcut's creation time as Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StartMenuScanner.StartMenuScanner;
using Windows.Management.Deployment;

namespace StartMenuScanner.StoreScanner
{
    /// <summary>
    /// Items of the start-up and WinX shortcuts; the class's GetAllStartApp is the one in DesktopStartApp.cs.
    /// </summary>
    public partial class DesktopStartApp
    {
        /// <summary>
        /// Every property is a string; FirstSeenTime holds Unix seconds as decimal text.
        /// </summary>
        public class DesktopStartAppItem
        {
            public string Name { get; set; }
            public string ExePath { get; set; }
            public string SignFlag { get; set; }
            public string FirstSeenTime { get; set; }
        }

        private static void GetDesktopStartUpApp(ref List<DesktopStartAppItem> desktopStartExesInfo, string path)
        {
            // Searches nested folders too; a missing or unreadable folder throws here, and this
            // method does not catch it.
            string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                if (file == null)
                {
                    continue;
                }

                var extention = Path.GetExtension(file);
                // The check ignores case, so ".LNK" also matches.
                if (!extention.Equals(".url", StringComparison.OrdinalIgnoreCase) && !extention.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Apply the creation-time conversion below: the local DateTime becomes a
                // DateTimeOffset with the local offset, so the seconds are UTC-correct; a file
                // created 90 seconds after the Unix epoch gives "90".
                var shortcutInfo = WinShortcut.ParseShortcut(file);
                if (shortcutInfo == null || string.IsNullOrEmpty(shortcutInfo.TargetPath))
                    continue;

                // Name is the shortcut's file name; SignFlag is never set and serializes as null.
                desktopStartExesInfo.Add(new DesktopStartAppItem()
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        ExePath = shortcutInfo.TargetPath ?? string.Empty,
                        FirstSeenTime = ((DateTimeOffset)File.GetCreationTime(file)).ToUnixTimeSeconds().ToString()
                    }
                );
            }
        }
    }
}
