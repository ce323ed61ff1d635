/*
 * Reports the HPD sensor status from HpdHelper as "on", "off" or "unsupported", where "off" means
 * all three counts in the sensor tuple are zero and anything else is "on". Initialize sets up
 * HpdHelper and records support before anything else; WatchData then subscribes OnHpdStateChanged
 * and UnWatchData unsubscribes, both only when supported. Updates use the old/new/report
 * handshake, but StateChanged is raised only when the on/off classification flips, not on every
 * change of the counts.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;

namespace DataCollection.DataItems.State_other1
{
    public class HpdData : DataBase
    {
        /// <summary>
        /// Taken from IsHpdSupported after HpdHelper.Initialize; an exception in either leaves it
        /// false, which disables watching and refreshing and makes HPDStatus return "unsupported".
        /// </summary>
        private bool _is_hpd_suport = false;

        /// <summary>
        /// The all-zero tuple that stands for off; tuple == compares elements by position and
        /// ignores element names.
        /// </summary>
        static readonly (int count_0, int count_100, int count_255) _const_off_hpd_state = (0, 0, 0);

        /// <summary>
        /// All start at the off tuple, so before any reading the state compares as off.
        /// </summary>
        private (int countm100, int count0, int count255) _old_hpd_state = _const_off_hpd_state;
        private (int countm100, int count0, int count255) _new_hpd_state = _const_off_hpd_state;
        private (int countm100, int count0, int count255) _report_hpd_state = _const_off_hpd_state;

        private static object _lock_object = new object();

        public static HpdData Instance { get; } = new HpdData();

        private HpdData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
                HpdHelper.Instance.Initialize();
                _is_hpd_suport = HpdHelper.Instance.IsHpdSupported();
                if (_is_hpd_suport)
                {
                    _new_hpd_state = HpdHelper.Instance.GetHpdSensorState();
                    _old_hpd_state = _new_hpd_state;
                    //initialize _report_hpd_state with _old_hpd_state to make request result correct
                    _report_hpd_state = _old_hpd_state;
                }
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

        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();

                if (_is_hpd_suport)
                {
                    // Registered only when supported; UnWatchData repeats the same check before
                    // unregistering.
                    HpdHelper.Instance.RegisterHpdStateChanged(OnHpdStateChanged);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "WatchData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "WatchData end");
        }

        public override void UnWatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "UnWatchData begin");
            try
            {
                base.UnWatchData();
                if (_is_hpd_suport)
                {
                    HpdHelper.Instance.UnRegisterHpdStateChanged();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "UnWatchData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "UnWatchData end");
        }

        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();
                if (_is_hpd_suport)
                {
                    // Resyncs all three to a fresh reading, dropping any pending old value a read
                    // had not consumed.
                    _new_hpd_state = HpdHelper.Instance.GetHpdSensorState();
                    _old_hpd_state = _new_hpd_state;
                    //initialize _report_hpd_state with _old_hpd_state to make request result correct
                    _report_hpd_state = _old_hpd_state;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        public String HPDStatus
        {
            get
            {
                if (!_is_hpd_suport)
                {
                    return "unsupported";
                }
                // Returns the pending report and advances it to the newest tuple; only the zero
                // test decides the text, so (0,0,0) gives "off" and (0,3,0) gives "on".
                var temp = _report_hpd_state;
                _report_hpd_state = _new_hpd_state;
                if (temp == _const_off_hpd_state)
                {
                    return "off";
                }
                return "on";
            }
        }

        private void OnHpdStateChanged((int countm100, int count0, int count255) newState)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, $"OnHpdStateChanged begin, newState：{newState}");
                try
                {
                    // Waits for the settings helper to allow updates while holding the static
                    // lock, so sensor callbacks are processed one at a time.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnHpdStateChanged, allow to update data");

                    //assure the API return the correct(unupdate) value, ready to set the new value
                    _report_hpd_state = _old_hpd_state;

                    _new_hpd_state = newState;
                    Logger.Log(Logger.LogSeverity.Info, $"OnHpdStateChanged, oldstate: {_old_hpd_state}, newstate: {_new_hpd_state}");

                    // Compares on/off classifications instead of raw tuples. Example: old (2,0,1),
                    // new (5,0,1) are both on, so no StateChanged and old stays (2,0,1) while new
                    // becomes (5,0,1); old (2,0,1), new (0,0,0) flips on to off and fires.
                    var newTemp = newState != _const_off_hpd_state;
                    var oldTemp = _old_hpd_state != _const_off_hpd_state;
                    Logger.Log(Logger.LogSeverity.Info, $"OnHpdStateChanged, oldTemp: {oldTemp}, newTemp: {newTemp}");
                    if (newTemp != oldTemp)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnHpdStateChanged StateChanged occured");
                        bool result = StateChanged();
                        Logger.Log(Logger.LogSeverity.Info, string.Format("OnHpdStateChanged StateChanged result:{0}", result));
                        // On false the report moves to the new tuple at once, so the next
                        // HPDStatus read already reflects it.
                        if (result == false)
                        {
                            //ready to return the new value
                            _report_hpd_state = _new_hpd_state;
                        }
                        // Old is updated only on a flip, so it keeps the tuple from the last
                        // on/off transition.
                        _old_hpd_state = newState;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnHpdStateChanged has exception: " + e.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnHpdStateChanged end");
            }
        }
    }
}
