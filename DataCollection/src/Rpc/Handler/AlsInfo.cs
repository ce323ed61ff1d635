/*
 * Holds one public field carrying a new adaptive display brightness state, with no logic of its
 * own.
 */
namespace DataCollection.Rpc.Handler
{
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using Logging;
    using CALTETIXDataCollectionLib.Models;

    public class AlsInfo
    {
        public AdaptiveDisplayBrightnessState newState;
    }
}
