using System.IO;
using System.Linq;

namespace DataCollection.DataHelper
{
    public class SecondDisplayProxyHelper
    {
        public static SecondDisplayProxyHelper Instance { get; } = new();

        /// <summary>
        /// The connected displays, as the kernel's DRM connectors report them.
        /// </summary>
        public int GetDisplayCount()
        {
            return Directory.Exists("/sys/class/drm")
                ? Directory.GetDirectories("/sys/class/drm").Count(d => File.Exists(Path.Combine(d, "status")) && File.ReadAllText(Path.Combine(d, "status")).Trim() == "connected")
                : 0;
        }
    }
}
