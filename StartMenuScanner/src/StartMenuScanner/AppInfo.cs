namespace StartMenuScanner
{
    /// <summary>
    /// A startup app, as autoStartUp.json holds it.
    /// </summary>
    public class AppInfo
    {
        public string DisplayName { get; set; }
        public string ExePath { get; set; }
        public bool Enabled { get; set; }
        public string FamilyName { get; set; }
        public string TaskId { get; set; }
    }

    /// <summary>
    /// A Start Menu app, as appList.json holds it; MetroIconPath is its icon's file name in the
    /// Images folder.
    /// </summary>
    public class AppItem
    {
        public string ProcessName { get; set; }
        public string OriginProcessName { get; set; }
        public string DisplayName { get; set; }
        public string TargetPath { get; set; }
        public string MetroIconPath { get; set; }
    }

    /// <summary>
    /// A desktop app found through a Start Menu shortcut.
    /// </summary>
    public class DesktopAppItem : AppItem
    {
    }
}
