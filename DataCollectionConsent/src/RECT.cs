/*
 * Win32 RECT layout that GetWindowRect fills with window edges in pixels.
 */
namespace DataCollection
{
    public struct RECT
    {
        public int left, top, right, bottom;
    }
}
