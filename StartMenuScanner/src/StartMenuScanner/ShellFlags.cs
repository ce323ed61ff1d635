using System;

namespace StartMenuScanner.StartMenuScanner
{
    /// <summary>
    /// What IShellFolder.EnumObjects lists; values are the native ones.
    /// </summary>
    [Flags]
    public enum SHCONTF
    {
        FOLDERS = 0x20,
        NONFOLDERS = 0x40,
        INCLUDEHIDDEN = 0x80,
    }

    /// <summary>
    /// Item attributes asked of IShellFolder.GetAttributesOf; values are the native ones.
    /// </summary>
    [Flags]
    public enum SFGAO : uint
    {
        LINK = 0x10000,
        FILESYSTEM = 0x40000000,
        FOLDER = 0x20000000,
    }
}
