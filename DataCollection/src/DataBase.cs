using DataCollection.Helper;
using Logging;
using System;
using static Logging.Logger;

namespace DataCollection
{
    /// <summary>
    /// Delegate OnDataUpdateDelegate
    /// </summary>
    public delegate void OnDataUpdateDelegate();
    /// <summary>
    /// Delegate OnDataReportDelegate
    /// </summary>
    public delegate void OnDataReportDelegate();

    /// <summary>
    /// Class DataBase.
    /// </summary>
    public abstract class DataBase
    {
        /// <summary>
        /// The _lock_object
        /// </summary>
        private static object _lock_object = new object();
        /// <summary>
        /// Occurs when [on data update event].
        /// </summary>
        public static event OnDataUpdateDelegate OnDataUpdateEvent;
        /// <summary>
        /// Occurs when [on data report event].
        /// </summary>
        public static event OnDataReportDelegate OnDataReportEvent;
      

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        virtual public void Initialize()
        {

        }

        /// <summary>
        /// Finialize this instance.
        /// </summary>
        virtual public void Finialize()
        {

        }

        /// <summary>
        /// Watches the data.
        /// </summary>
        virtual public void WatchData()
        {

        }

        /// <summary>
        /// Uns the watch data.
        /// </summary>
        virtual public void UnWatchData()
        {

        }

        /// <summary>
        /// Refreshes the data.
        /// </summary>
        virtual public void RefreshData()
        {

        }

        /// <summary>
        /// Whether allow change state
        /// </summary>
        /// <returns>true if allow.</returns>
        virtual public bool AllowToChange()
        {
            // By default an item never vetoes a state change; subclasses override this to refuse
            // one.
            return true;
        }

        /// <summary>
        /// When state changed, recording.
        /// </summary>
        /// <returns><c>true</c> if the send interval has elapsed, <c>false</c> otherwise.</returns>
        public bool StateChanged(bool force = false)
        {
            // This stays false on every early exit, so callers only see true when the interval
            // check passed and the events were raised.
            bool ret = false;

              try
              {
                Logger.Log(LogSeverity.Debug, "StateChanged, block update data");

                // This blocks other data updates for the whole check and event dispatch. The
                // matching Set is in finally, so the early return and any exception still release
                // the block.
                SettingsDataHelper.BlockDataUpdate.Reset();

                // The lock is static, so StateChanged calls from all DataBase instances are
                // serialised and the events are never raised concurrently from here.
                lock (_lock_object)
                {
                    // force skips only the helper's veto; the elapsed-time check below still
                    // applies.
                    if (!SettingsDataHelper.Instance.AllowToChange() && !force)
                    {
                        Logger.Log(LogSeverity.Debug, "StateChanged, not allow change state");
                        // This returns from inside try, so the finally block still runs and
                        // re-enables updates.
                        return false;
                    }
                    // StateStartTime is parsed as a date string in local time. A null string
                    // converts to DateTime.MinValue, which gives a huge elapsed time and so a
                    // send. Text that cannot be parsed throws out of this method after finally has
                    // run. Example: start 10:00:00 and now 10:05:30 gives 330 seconds.
                    var dateDiff = new TimeSpan(DateTime.Now.Ticks - Convert.ToDateTime(DataItems.Usage_situation_1.StateTimeData.Instance.StateStartTime).Ticks);
                    double secondsElapsed = dateDiff.TotalSeconds;
                    Logger.Log(LogSeverity.Debug, String.Format("StateChanged statestarttime:{0}, secondsElapsed:{1}", DataItems.Usage_situation_1.StateTimeData.Instance.StateStartTime, secondsElapsed ));
                    // The interval is in seconds. With SendInterval 300, 330 seconds gives true
                    // and 299 gives false. If the clock moved backwards, the elapsed value is
                    // negative and nothing is sent.
                    ret = secondsElapsed >= Helper.RegisryConfigHelper.Instance.SendInterval;
                    if (ret)
                    {
                        // A static event is null when it has no subscribers; invoking it then
                        // would throw.
                        if (OnDataUpdateEvent != null)
                        {
                            // Handlers run synchronously while the lock is held and updates are
                            // blocked. Update always runs before report, so the report sees the
                            // refreshed data.
                            OnDataUpdateEvent();
                        };
                        if (OnDataReportEvent != null)
                        {
                            OnDataReportEvent();
                        }
                    }
                }
              }
              finally
              {
                Logger.Log(LogSeverity.Debug, "StateChanged, allow update data");

                SettingsDataHelper.BlockDataUpdate.Set();
              }

            return ret;
        }
    }
}
