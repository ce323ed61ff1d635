/*
 * Carries a single camera state value in one public field, without logic.
 */
namespace DataCollection.Rpc.Handler
{
    using CALTETIXDataCollectionLib.Helper;
    public class CameraInfo
    {
        public CameraMonitor.CameraState newState;
    }
}
