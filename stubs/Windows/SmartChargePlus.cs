// Stand-ins for the Windows facilities the SmartChargePlus helpers wrap: the console session
// (WTSGetActiveConsoleSessionId: the session this process runs in), starting a program in the user's
// session (through the vendor's process launcher), and Windows' Modern Standby usage record, which
// does not exist here (no standby session is recorded, so the rate is 0).
using System.Diagnostics;
using Evritra.VantageService.Utilities;

namespace SmartChargePlus.Helper
{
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

    public class SmartStandbyHelper
    {
        public static double GetSmartStandbyModsRate(int days)
        {
            return 0;
        }
    }
}
