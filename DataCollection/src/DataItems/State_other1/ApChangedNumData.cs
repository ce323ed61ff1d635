/*
 * Reports the count returned by TopAppInformation.GetGaApChangeNumber through ApChangedNum,
 * reading it fresh on every access instead of caching it. OnTopApChangedNumChanged is the push
 * path: it only raises StateChanged so a consumer can read the property again. It takes no lock,
 * does not wait on the settings block and ignores StateChanged's result. Initialize and Finialize
 * only wrap the base lifecycle calls and log any exception rather than rethrow it.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;
using PowerPredictLib.Processes;

namespace DataCollection.DataItems.State_other1
{
    public class ApChangedNumData : DataBase
    {

        public static ApChangedNumData Instance { get; } = new ApChangedNumData();

        public ApChangedNumData() { }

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

        public void OnTopApChangedNumChanged()
        {
            Logger.Log(Logger.LogSeverity.Info, "OnTopApChangedNumChanged begin");
            StateChanged();
        }

        public int ApChangedNum
        {
            get
            {
                return TopAppInformation.Instance.GetGaApChangeNumber();
            }
        }
    }
}
