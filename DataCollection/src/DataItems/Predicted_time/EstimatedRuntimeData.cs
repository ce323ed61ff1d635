/*
 * Tracks two estimated runtimes, read from the BeforeLifeTime and EffectiveLifeTime registry
 * values and labelled win and ap, as a start and an end snapshot around each data update.
 * Initialize starts a timer that stops itself on firing, and notes the start time. When the timer
 * fires it records the start snapshot. When RefreshData runs or DataBase.OnDataUpdateEvent is
 * raised, the end snapshot is taken, the timer restarted and the elapsed minutes measured, and a
 * span shorter than Constants.ESTIMATEDRUNTIME_10MIN zeroes the start values. The four properties
 * report these snapshots as strings, but only while the current power plan has one of three
 * accepted names.
 */
using DataCollection;
using Logging;
using Microsoft.Win32;
using CALTETIXDataCollectionLib;
using CALTETIXDataCollectionLib.Utils;
using System;
using System.Timers;

namespace DataCollection.DataItems.Predicted_time
{
    public class EstimatedRuntimeData : DataBase
    {
        public static EstimatedRuntimeData Instance { get; } = new EstimatedRuntimeData();
        /// <summary>
        /// _win_estimated_runtime and _ap_estimated_runtime hold the latest registry reads. The
        /// _start and _end fields are copies of them, taken when the timer fires and when an update
        /// arrives.
        /// </summary>
        private int _win_estimated_runtime_start;
        private int _win_estimated_runtime_end;
        private int _win_estimated_runtime;

        private int _ap_estimated_runtime_start;
        private int _ap_estimated_runtime_end;
        private int _ap_estimated_runtime;
        private Timer _estimated_timer;
        /// <summary>
        /// The timestamps are kept as text in yyyy/MM/dd HH:mm:ss form and parsed back to measure a
        /// span, so whole seconds are the finest unit kept.
        /// </summary>
        private string _state_start_time = string.Empty;
        private string _state_end_time = string.Empty;

        private EstimatedRuntimeData()
        {


        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
                // The timer first fires one interval after Initialize. OnEstimatedTimerElapsed
                // stops it, so it fires once per start.
                _estimated_timer = new Timer(Constants.ESTIMATEDRUNTIME_10MIN_TIMER);
                _estimated_timer.Elapsed += OnEstimatedTimerElapsed;
                _estimated_timer?.Start();
                _state_start_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                // The handler stays attached to the static event until Finialize removes it.
                DataBase.OnDataUpdateEvent += OnDataUpdateEvent;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
                // Removes the handler added in Initialize and stops the timer, so no further
                // snapshot is taken.
                DataBase.OnDataUpdateEvent -= OnDataUpdateEvent;
                _estimated_timer?.Stop();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Finialize end");
        }


        public override void RefreshData()
        {
            Logger.Log(Logger.LogSeverity.Info, "RefreshData begin");
            Logger.Log(Logger.LogSeverity.Info, "RefreshData _state_start_time:" + _state_start_time + " _state_end_time:" + _state_end_time);
            try
            {

                base.RefreshData();
                
                Logger.Log(Logger.LogSeverity.Info, "RefreshData restart timer");
                // Stopping before Start resets the countdown, so the next start snapshot comes one
                // full interval after this refresh.
                _estimated_timer?.Stop();
                _estimated_timer?.Start();
                GetEstimatedRuntime();
                // The end snapshot is the registry reading taken just above. If a value was
                // missing, the previous reading is carried over.
                _win_estimated_runtime_end = _win_estimated_runtime;
                _ap_estimated_runtime_end = _ap_estimated_runtime;
                _state_end_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                // This counts whole minutes, truncated: a span from 10:00:00 to 10:07:59 is 7.98
                // minutes and so gives 7.
                int state_duration = (int)(Convert.ToDateTime(_state_end_time) - Convert.ToDateTime(_state_start_time)).TotalMinutes;
                Logger.Log(Logger.LogSeverity.Info, $"RefreshData _state_end_time:{_state_end_time} state_duration:{state_duration}");
                // This refresh's end time becomes the next span's start time, so spans follow on
                // without gaps.
                _state_start_time = _state_end_time;

                // After a span shorter than the threshold, both start values report 0 until the
                // timer next fires.
                if (state_duration < Constants.ESTIMATEDRUNTIME_10MIN)
                {
                    Logger.Log(Logger.LogSeverity.Info, "RefreshData reset _win_estimated_runtime_start and _ap_estimated_runtime_start");
                    _win_estimated_runtime_start = 0;
                    _ap_estimated_runtime_start = 0;
                }

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "RefreshData end");
        }

        /// <summary>
        /// Windows 定義の電カプランが未対応時には "0" を返却し、対応時には取得値を返却
        /// </summary>
        public string WinEstimatedRuntimeStart
        {
            get
            {
                try
                {
                    // A failed check or an exception also gives "0", so "0" can mean no data as
                    // well as a zero reading.
                    var supported = IfPowerPlanSupported();
                    return supported ? _win_estimated_runtime_start.ToString() : "0";
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "WinEstimatedRuntimeStart Getter has exception: " + ex.Message);
                }
                return "0";
            }
        }

        /// <summary>
        /// Windows 定義の電カプランが未対応時には "0" を返却し、対応時には取得値を返却
        /// </summary>
        public string WinEstimatedRuntimeEnd
        {
            get
            {
                try
                {
                    // This uses the same plan check as the start values; the value shown is the
                    // one taken at the last update.
                    var supported = IfPowerPlanSupported();
                    return supported ? _win_estimated_runtime_end.ToString() : "0";
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "WinEstimatedRuntimeEnd Getter has exception: " + ex.Message);
                }
                return "0";
            }
        }

        /// <summary>
        /// AP 定義の電カプランが未対応時には "0" を返却し、対応時には取得値を返却
        /// </summary>
        public string ApEstimatedRuntimeStart
        {
            get
            {
                try
                {
                    // Same plan check. The value is the ap reading copied when the timer last
                    // fired, or 0 after a short span.
                    var supported = IfPowerPlanSupported();
                    return supported ? _ap_estimated_runtime_start.ToString() : "0";
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "ApEstimatedRuntimeStart Getter has exception: " + ex.Message);
                }
                return "0";
            }
        }

        /// <summary>
        /// AP 定義の電カプランが未対応時には "0" を返却し、対応時には取得値を返却
        /// </summary>
        public string ApEstimatedRuntimeEnd
        {
            get
            {
                try
                {
                    // Same plan check. The value is the ap reading copied at the last refresh or
                    // update event.
                    var supported = IfPowerPlanSupported();
                    return supported ? _ap_estimated_runtime_end.ToString() : "0";
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "ApEstimatedRuntimeEnd Getter has exception: " + ex.Message);
                }
                return "0";
            }
        }



        private void GetEstimatedRuntime()
        {
            Logger.Log(Logger.LogSeverity.Info, "GetEstimatedRuntime begin");
            try
            {
                // The values are read only when RegistryUtils reports PowerSavingMode as present.
                // Otherwise both readings keep their previous values, which start at 0.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed", @"PowerSavingMode"))
                {

                    //win
                    string win_regvalue = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode", @"BeforeLifeTime")?.ToString();
                    // A missing or empty value leaves _win_estimated_runtime unchanged. int.Parse
                    // throws on non-numeric text, and the catch then also skips the ap read below.
                    if (!string.IsNullOrEmpty(win_regvalue))
                    {
                        _win_estimated_runtime = int.Parse(win_regvalue);
                        // -1 and -2 are stored as 0, so "-2" becomes 0 while "185" stays 185.
                        if (_win_estimated_runtime == -1 || _win_estimated_runtime == -2)
                        {
                            _win_estimated_runtime = 0;
                        }
                        Logger.Log(Logger.LogSeverity.Info, string.Format("GetEstimatedRuntime win_estimated_runtime:{0}", _win_estimated_runtime));
                    }

                    //ap
                    string ap_regvalue = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode", @"EffectiveLifeTime")?.ToString();
                    // Handled the same way as the win value, but read from EffectiveLifeTime.
                    if (!string.IsNullOrEmpty(ap_regvalue))
                    {
                        _ap_estimated_runtime = int.Parse(ap_regvalue);
                        if (_ap_estimated_runtime == -1 || _ap_estimated_runtime == -2)
                        {
                            _ap_estimated_runtime = 0;
                        }
                        Logger.Log(Logger.LogSeverity.Info, string.Format("GetEstimatedRuntime ap_estimated_runtime:{0}", _ap_estimated_runtime));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetEstimatedRuntime has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "GetEstimatedRuntime end");
        }

        /// <summary>
        /// Runs on a timer thread one interval after the last start or restart.
        /// </summary>
        private void OnEstimatedTimerElapsed(object sender, ElapsedEventArgs e)
        {

            Logger.Log(Logger.LogSeverity.Info, "OnEstimatedTimerElapsed begin");
            try
            {
                Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent stop timer");
                // Stopping here turns the repeating timer into a single shot. Only RefreshData or
                // OnDataUpdateEvent start it again.
                _estimated_timer?.Stop();
                GetEstimatedRuntime();
                // The start snapshot is the reading at timer time, one interval into the span.
                _win_estimated_runtime_start = _win_estimated_runtime;
                _ap_estimated_runtime_start = _ap_estimated_runtime;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "OnEstimatedTimerElapsed has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "OnEstimatedTimerElapsed end");
        }

        /// <summary>
        /// Takes the same steps as RefreshData without the base call: restart the timer, take the
        /// end snapshot, measure the span from _state_start_time, and zero the start values if the
        /// span was short.
        /// </summary>
        private void OnDataUpdateEvent()
        {
            Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent begin");
            Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent _state_start_time:" + _state_start_time + " _state_end_time:" + _state_end_time);

            try
            {
                Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent restart timer");
                _estimated_timer?.Stop();
                _estimated_timer?.Start();
                GetEstimatedRuntime();
                _win_estimated_runtime_end = _win_estimated_runtime;
                _ap_estimated_runtime_end = _ap_estimated_runtime;
                _state_end_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                int state_duration = (int)(Convert.ToDateTime(_state_end_time) - Convert.ToDateTime(_state_start_time)).TotalMinutes;
                Logger.Log(Logger.LogSeverity.Info, $"OnDataUpdateEvent _state_end_time:{_state_end_time} state_duration:{state_duration}");
                // Without this handover the next duration would be measured from an older start
                // time and would span several updates.
                _state_start_time = _state_end_time;
                if (state_duration < Constants.ESTIMATEDRUNTIME_10MIN)
                {
                    Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent reset _win_estimated_runtime_start and _ap_estimated_runtime_start");
                    _win_estimated_runtime_start = 0;
                    _ap_estimated_runtime_start = 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "OnDataUpdateEvent has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "OnDataUpdateEvent end");
        }

        /// <summary>
        /// Returns true only when the current plan name equals one of the three listed names
        /// exactly. An exception from StateBatteryApp is logged and gives false.
        /// </summary>
        private bool IfPowerPlanSupported()
        {
            Logger.Log(Logger.LogSeverity.Info, "IfPowerPlanSupported begin");

            bool supported = false;
            try
            {
                var powerplanName = StateBatteryApp.GetCurrentPowerPlanName();
                if (powerplanName == "ECO" || powerplanName == "バランス" || powerplanName == "標準")
                {
                    supported = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "IfPowerPlanSupported has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, $"IfPowerPlanSupported end,supported:{supported}");
            return supported;
        }

    }
}
