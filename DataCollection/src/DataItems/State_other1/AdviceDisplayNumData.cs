/*
 * Exposes a single integer, AdviceDisplayNum, which is fetched from BatteryAIHandler on every
 * read. The class keeps no state of its own and never raises StateChanged, so a consumer only sees
 * a new value by reading again. Initialize and Finialize just wrap the DataBase lifecycle calls
 * with begin/end logging.
 */
using DataCollection.Rpc.Handler;
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;
using PowerPredictLib.Processes;

namespace DataCollection.DataItems.State_other1
{
    public class AdviceDisplayNumData : DataBase
    {
        public static AdviceDisplayNumData Instance { get; } = new AdviceDisplayNumData();

        public AdviceDisplayNumData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                // Any exception from the base call is logged by message and swallowed, so
                // Initialize itself does not throw to its caller.
                base.Initialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Finialize has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Finialize end");
        }

        public int AdviceDisplayNum
        {
            get
            {
                return BatteryAIHandler.GetAdviceDisplayNum();
            }
        }
    }
}
