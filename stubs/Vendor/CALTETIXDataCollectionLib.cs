// Stand-in for the vendor's data-collection library (CALTETIXDataCollectionLib).
using System;

namespace CALTETIXDataCollectionLib.Helper
{
    public static class UserFolderHelper
    {
        /// <summary>
        /// The user's LocalAppData folder.
        /// </summary>
        public static string GetLocalAppDataPath() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
