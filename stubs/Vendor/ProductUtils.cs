// Stand-in for the vendor's data-collection library (CALTETIXDataCollectionLib.Utils.ProductUtils):
// tells the consumer product from the commercial one by the name the settings app is installed under
// (the DisplayName of its uninstall entry in this machine's registry); consumer unless that names
// the commercial tool.
using Microsoft.Win32;

namespace CALTETIXDataCollectionLib.Utils
{
    public static class ProductUtils
    {
        private const string SettingsAppUninstallPath =
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{BDCD6BA7-FCB9-4B41-97FF-0EFABD6384B9}_is1";

        public static bool IsConsumer()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SettingsAppUninstallPath))
            {
                return key?.GetValue("DisplayName")?.ToString().Contains("PC設定ツール") != true;
            }
        }
    }
}
