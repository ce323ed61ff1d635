/*
 * Starts the library through one shared Entry, whose Init loads registry settings first and then
 * calls the Init of ProcessInformation, TopAppInformation and AITrain in that order.
 */
using PowerPredictLib.Train;
using PowerPredictLib.Processes;

namespace PowerPredictLib
{
    public class Entry
    {
        public static Entry Instance { get; } = new Entry();

        public void Init()
        {
            PowerPredictConfig.Instance.Init();
            ProcessInformation.Instance.Init();
            TopAppInformation.Instance.Init();
            AITrain.Init();
        }
    }
}
