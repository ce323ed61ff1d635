using System;

namespace DataCollection.DataItems.Usage_situation_1
{
    /// <summary>
    /// When the current state began, and how long (seconds) the state that ended last lasted;
    /// a data update ends the current state.
    /// </summary>
    public class StateTimeData : DataBase
    {
        public static StateTimeData Instance { get; } = new StateTimeData();

        public string StateStartTime { get; private set; } = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

        public string StateDuration { get; private set; } = "0";

        public override void WatchData()
        {
            OnDataUpdateEvent += OnDataUpdate;
        }

        public override void UnWatchData()
        {
            OnDataUpdateEvent -= OnDataUpdate;
        }

        private void OnDataUpdate()
        {
            var now = DateTime.Now;
            StateDuration = ((int)(now - Convert.ToDateTime(StateStartTime)).TotalSeconds).ToString();
            StateStartTime = now.ToString("yyyy/MM/dd HH:mm:ss");
        }
    }
}
