/*
 * Reports whether the camera is "on", "off" or "unsupported" from the provider's
 * "get_camera_state" answer, and raises StateChanged when that answer flips. It uses the
 * old/new/report handshake: _old_camera_state is the last accepted value, _new_camera_state the
 * latest query result, and _report_camera_state what the next read of Camera returns before it
 * advances to the new value. Initialize and RefreshData resync all three to one fresh query.
 * OnCameraStateChanged, serialized by a static lock, re-queries the provider to decide whether
 * anything changed.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;

namespace DataCollection.DataItems.State_other1
{
    public class CameraData : DataBase
    {
        /// <summary>
        /// Set once from the provider's "camera_issupport" answer; if the request or bool.Parse
        /// fails it stays false, and every query then yields "unsupported".
        /// </summary>
        private bool _camera_supported = false;

        /// <summary>
        /// All three start as "unsupported", which is what Camera keeps returning when support is
        /// off, because nothing updates them then.
        /// </summary>
        private String _old_camera_state = "unsupported";
        private String _new_camera_state = "unsupported";
        private String _report_camera_state = "unsupported";

        private static object _lock_object = new object();

        public static CameraData Instance { get; } = new CameraData();

        private CameraData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
                _camera_supported = bool.Parse(DataProviderHelper.Instance.RequestData("state_other1", "camera_issupport"));

                if (_camera_supported)
                {
                    _new_camera_state = GetCameraState();
                    _old_camera_state = _new_camera_state;
                    //initialize _report_camera_state with _old_camera_state to make request result correct
                    _report_camera_state = _old_camera_state;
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

        public String Camera
        {
            get
            {
                String camera = _report_camera_state;
                // Each read hands out the pending report and then advances it. Example: old "off",
                // a notification finds "on" and StateChanged returns true; the first read returns
                // "off", the second returns "on".
                _report_camera_state = _new_camera_state;
                return camera;
            }
        }

        public override void WatchData()
        {
            Logger.Log(Logger.LogSeverity.Info, "WatchData begin");
            try
            {
                base.WatchData();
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

                // Puts old, new and report on one fresh value, discarding any change a pending
                // read had not yet seen.
                if (_camera_supported)
                {
                    _new_camera_state = GetCameraState();
                    _old_camera_state = _new_camera_state;
                    //initialize _report_camera_state with _old_camera_state to make request result correct
                    _report_camera_state = _old_camera_state;
                }

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        private String GetCameraState()
        {
            Logger.Log(Logger.LogSeverity.Info, "GetCameraState begin");
            String cameraState = "unsupported";
            try
            {
                if (_camera_supported)
                {
                    // Only a case-insensitive "Open" counts as on; any other answer, including
                    // null or empty text, maps to "off". An exception from the request leaves the
                    // initial "unsupported".
                    if (String.Compare(DataProviderHelper.Instance.RequestData("state_other1", "get_camera_state"), "Open", true) == 0)
                    {
                        cameraState = "on";
                    }
                    else
                    {
                        cameraState = "off";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetCameraState has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "GetCameraState end, cameraState: " + cameraState);
            return cameraState;
        }

        public void OnCameraStateChanged(CameraMonitor.CameraState newState)
        {
            lock (_lock_object)
            {
                Logger.Log(Logger.LogSeverity.Info, "OnCameraStateChanged begin");
                try
                {
                    // Waits for the settings helper to release updates while still holding the
                    // lock, so concurrent camera notifications run one at a time behind it.
                    SettingsDataHelper.BlockDataUpdate.WaitOne();
                    Logger.Log(Logger.LogSeverity.Info, "OnCameraStateChanged, allow to update data");

                    //assure the API return the correct(unupdate) value, ready to set the new value
                    _report_camera_state = _old_camera_state;

                    // The state is re-queried here and the newState argument is not read, so only
                    // the provider's answer decides whether anything changed.
                    _new_camera_state = GetCameraState();
                    Logger.Log(Logger.LogSeverity.Info, "OnCameraStateChanged, oldstate: " + _old_camera_state + ", newstate: " + _new_camera_state);

                    if (_new_camera_state != _old_camera_state)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "OnCameraStateChanged StateChanged occured");
                        bool result = StateChanged();
                        Logger.Log(Logger.LogSeverity.Info, string.Format("OnCameraStateChanged StateChanged result:{0}", result));
                        // On false the report jumps straight to the new value so the next read
                        // returns it; on true the next read still returns the old value once.
                        if (result == false)
                        {
                            //ready to return the new value
                            _report_camera_state = _new_camera_state;
                        }
                        // Only reached when the value differed, so an identical re-query leaves
                        // old untouched and raises nothing.
                        _old_camera_state = _new_camera_state;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnCameraStateChanged has exception: " + e.Message);
                }

                Logger.Log(Logger.LogSeverity.Info, "OnCameraStateChanged end");
            }
        }
    }
}
