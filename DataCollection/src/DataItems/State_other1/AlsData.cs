/*
 * Tracks the adaptive display brightness state pushed in through OnAlsStateChanged and reports it
 * as text through Als, or "unsupported" when the provider said the feature is absent. Three fields
 * form a handshake: _old_als_state is the last accepted state, _new_als_state the latest one
 * received, and _report_als_state what the next read of Als returns. Each read then advances the
 * report to the new state. Notifications are serialized by a static lock, wait on
 * SettingsDataHelper.BlockDataUpdate, and are dropped entirely while eco mode is not the default.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;
using CALTETIXDataCollectionLib.Models;
using DataCollection.DataItems.State_battery_app;

namespace DataCollection.DataItems.State_other1
{
    public class AlsData : DataBase
    {
        /// <summary>
        /// Becomes 1 only when the provider's "als_issupport" answer parses as true (bool.Parse
        /// ignores case); a failed request or parse leaves 0, so Als reports "unsupported".
        /// </summary>
        private int _als_support = 0;

        /// <summary>
        /// Neither Initialize nor RefreshData sets these three, so until the first notification
        /// that passes the eco mode check they hold the type's default value.
        /// </summary>
        private AdaptiveDisplayBrightnessState _old_als_state;
        private AdaptiveDisplayBrightnessState _new_als_state;
        private AdaptiveDisplayBrightnessState _report_als_state;

        private static object _lock_object = new object();

        public static AlsData Instance { get; } = new AlsData();

        private AlsData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
                var alsSupport = bool.Parse(DataProviderHelper.Instance.RequestData("state_other1", "als_issupport"));
                _als_support = alsSupport ? 1 : 0;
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

        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Info, "RefreshData begin");
            try
            {
                base.RefreshData();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        public String Als
        {
            get
            {
                String strAlsState = string.Empty;

                // Check if als has been supported
                if (_als_support == 1)  // support
                {
                    strAlsState = _report_als_state.ToString();
                }
                else                    // unsupport
                {
                    strAlsState = "unsupported";
                }

                // Runs after every read whatever the support flag, so after a change one read
                // returns the old state and later reads return the new one, unless the handler
                // already moved the report forward.
                _report_als_state = _new_als_state;

                return strAlsState;
            }
        }

        public void OnAlsStateChanged(AdaptiveDisplayBrightnessState newState)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, string.Format("OnAlsStateChanged begin, newState:{0}", newState));
                try
                {
                    // Blocks until the settings helper's wait handle lets updates through; this
                    // happens while holding _lock_object, so further ALS notifications queue
                    // behind it.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnAlsStateChanged, allow to update data");

                    // check eco mode
                    var curMode = EcoModeData.Instance.ReadEcoMode();
                    Logger.Log(Logger.LogSeverity.Info, $"OnAlsStateChanged, current eco mode: {curMode}");
                    // Any eco mode other than the default discards the notification before a field
                    // is touched, so Als keeps returning what it had.
                    if (curMode != Constants.ECO_MODE_DEFAULT)
                    {
                        Logger.Log(Logger.LogSeverity.Warning, "OnAlsStateChanged, skip to update als state, return");
                        return;
                    }

                    //assure the API return the correct(unupdate) value, ready to set the new value
                    _report_als_state = _old_als_state;

                    _new_als_state = newState;
                    Logger.Log(Logger.LogSeverity.Info, string.Format("OnAlsStateChanged, oldstate: {0}, newstate: {1}", _old_als_state, _new_als_state));

                    if (_new_als_state != _old_als_state)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnAlsStateChanged StateChanged occured");
                        bool result = StateChanged();
                        Logger.Log(Logger.LogSeverity.Info, string.Format("OnAlsStateChanged StateChanged result:{0}", result));
                        // When StateChanged returns false the report jumps straight to the new
                        // state, so the very next read of Als returns it instead of the old one.
                        if (result == false)
                        {
                            //ready to return the new value
                            _report_als_state = _new_als_state;
                        }
                        _old_als_state = _new_als_state;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnAlsStateChanged has exception: " + e.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnAlsStateChanged end");
            }
        }
    }
}
