/*
 * Privacy-policy links and window titles, one per product. Callers pick between the LES and PST
 * entries with ProductUtils.IsConsumer. The titles are used both as the dialog label and to find
 * the window that owns the dialog.
 */
namespace DataCollection
{
    public static class Constants
    {
        public const string LES_PRIVACYPOLICY_LINK = "https://www.pc-support.example/product/easysetting/guide/privacypolicy.html";
        public const string PST_PRIVACYPOLICY_LINK = "https://www.pc-support.example/product/pcsetting/guide/privacypolicy.html";
        /// <summary>
        /// Must match the host window's title, because FindUwpWindow looks the window up by this
        /// title alone.
        /// </summary>
        public static readonly string WINDOW_NAME_LES = "LAVIEかんたん設定";
        public static readonly string WINDOW_CLASSNAME_LES = "ApplicationFrameWindow";
        public static readonly string WINDOW_NAME_PST = "PC設定ツール";
        public static readonly string WINDOW_CLASSNAME_PST = "ApplicationFrameWindow";
    }
}
