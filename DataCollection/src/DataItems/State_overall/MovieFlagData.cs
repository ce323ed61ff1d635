using CALTETIXDataCollectionLib.Models;
using Logging;
using Newtonsoft.Json;
using System;

namespace DataCollection.DataItems.State_overall
{
    /// <summary>
    /// Whether a program keeps the display on (a movie plays), as the DataProvider sees it.
    /// </summary>
    public class MovieFlagData : DataBase
    {
        public static MovieFlagData Instance { get; } = new MovieFlagData();

        private SystemExecutionState _state = SystemExecutionState.NoUnDefined;

        /// <summary>
        /// The DataProvider's change: a new state is a state change.
        /// </summary>
        public void OnSystemExecutionStateChanged(SystemExecutionState newState)
        {
            Logger.Log(Logger.LogSeverity.Info, $"OnSystemExecutionStateChanged begin, newState:{newState}");
            if (newState != _state)
            {
                _state = newState;
                StateChanged();
            }
            Logger.Log(Logger.LogSeverity.Info, "OnSystemExecutionStateChanged end");
        }

        /// <summary>
        /// "on" or "off"; "off" when the DataProvider can't be asked.
        /// </summary>
        public string RealTimeValue()
        {
            try
            {
                var state = JsonConvert.DeserializeObject<SystemExecutionState>(DataProviderHelper.Instance.RequestData("state_other1", "get_system_executionstate"));
                return state == SystemExecutionState.DisplayRequired ? "on" : "off";
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RealTimeValue has exception: " + ex.Message);
                return "off";
            }
        }
    }
}
