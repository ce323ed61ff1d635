using System.Diagnostics;
using Evritra.VantageService.Utilities;

namespace SmartChargePlus.Helper
{
    /// <summary>
    /// WTSGetActiveConsoleSessionId stands in for the Windows call: the active console session is
    /// the session this process runs in. Programs start through the vendor's process launcher.
    /// </summary>
    public class Win32Helper
    {
        public static uint WTSGetActiveConsoleSessionId()
        {
            return (uint)Process.GetCurrentProcess().SessionId;
        }

        public static Process LaunchUserProcess(string path, string arguments)
        {
            using (var launcher = new ProcessUtil.ProcessLauncher())
            {
                return launcher.LaunchUserProcess(path, arguments, null, true, false);
            }
        }
    }
}
