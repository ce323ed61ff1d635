// Stand-ins for Windows shell facilities the start-menu scanner wraps (StartMenuScanner.StartMenuScanner
// SystemIcon over shell32's icon lookup, SysWow64Redirct over WOW64 file-system redirection): neither
// exists here, so SystemIcon finds no shell icon (callers fall back to System.Drawing's) and there is
// no redirection to turn off.
using System;
using System.Drawing;

namespace StartMenuScanner.StartMenuScanner
{
    public static class SystemIcon
    {
        public static Icon GetIconByIndex(string fileName, int iconIndex) => null;

        public static Icon GetIcon(string fileName, bool smallIcon) => null;

        public static Icon GetDirectoryIcon(string dirName, bool smallIcon) => null;
    }

    public sealed class SysWow64Redirct : IDisposable
    {
        public bool Disable() => false;

        public bool Enable() => false;

        public void Dispose()
        {
        }
    }
}
