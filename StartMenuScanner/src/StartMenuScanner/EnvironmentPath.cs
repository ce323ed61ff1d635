using System;

namespace StartMenuScanner.StartMenuScanner
{
    /// <summary>
    /// The BatteryAI folder of the PC Settings package and the Start Menu folders.
    /// </summary>
    public class EnvironmentPath
    {
        /// <summary>
        /// Relative to the user's LocalAppData: \Packages\family\LocalState\NECPCSettingsData\BatteryAI.
        /// </summary>
        public static string NECPCSettingsBatteryAIDir2 => Evritra.VantageService.InstallerHelper.EnvironmentPath.NECPCSettingsBatteryAIDir;

        public static string NECPCSettingsBatteryAIDir => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + NECPCSettingsBatteryAIDir2;

        public static string AppIconsDir => NECPCSettingsBatteryAIDir + "\\Images";

        public static string AllUserStartMenuProgramsDir => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs";

        public static string UserStartMenuProgramsDir => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs";
    }
}
