/*
 * Exposes ExecutedApNum, taken from GAAppCollection.GetExecuteApNum on every read with no caching
 * and no change notification of its own, so a consumer only sees a new count by reading again.
 * Initialize and Finialize call the DataBase lifecycle with begin/end logging and swallow any
 * exception, logging only its message.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;
using PowerPredictLib.Processes;

namespace DataCollection.DataItems.State_other1
{
    public class ExecutedApNumData : DataBase
    {

        public static ExecutedApNumData Instance { get; } = new ExecutedApNumData();

        public ExecutedApNumData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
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

        public int ExecutedApNum
        {
            get
            {
                // Evaluated per read, so two reads in a row can return different counts.
                return GAAppCollection.Instance.GetExecuteApNum();
            }
        }
    }
}
