using System;

namespace Evritra.VantageService.InstallerHelper.Helper
{
    public static class UserFolderHelper
    {
        /// <summary>
        /// The user's roaming app data folder.
        /// </summary>
        public static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
    }
}
