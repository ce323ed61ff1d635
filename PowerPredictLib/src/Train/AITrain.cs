/*
 * Runs incremental training of the power prediction model in the background and tracks its
 * progress in the database and the registry. Two triggers lead to Train on a thread-pool task. The
 * first is a repeating long timer that also checks how long it has been since the last training
 * and how long the system has been in S0. The second is a one-shot AC timer that fires only if
 * external power stays connected for ac_dc_time seconds. Train holds train_locker for the whole
 * run, and the other entry points only probe that lock, so just one run proceeds at a time.
 * SelectTrainDataToTrain prepares the rows and splits them into training and validation sets. It
 * then calls RegressionAndReinforcement once per window of l_learning_step rows. That method
 * searches feature-header combinations, saves the best and all weights, and stores the window end
 * as the new actual data count.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PowerPredictLib.TrainDebugger;
using PowerPredictLib.Processes;
using PowerPredictLib.Helper;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Timers;
using System.Windows.Forms;
using powerStatus = Evritra.Devices.PowerStatus;
using PowerLineStatus = Evritra.Devices.PowerLineStatus;

namespace PowerPredictLib.Train
{
    public class AITrain
    {
        /// <summary>
        /// Held by Train for a whole run. Long_timer_Elapsed and SystemEvents_PowerModeChanged only
        /// take it with TryEnter and release it at once, to see whether a run is in progress.
        /// </summary>
        static object train_locker = new object();
        /// <summary>
        /// Restarted at the start of every search cycle in RegressionAndReinforcement and stopped
        /// at its end, so the logged time covers one cycle only.
        /// </summary>
        public static Stopwatch stopwatch = new Stopwatch();
        public static Stopwatch power_stopwatch = new Stopwatch();

        /// <summary>
        /// Seconds. This is both the AC timer interval and the grace period after unplugging before
        /// an AC-triggered run abandons its remaining windows.
        /// </summary>
        static int ac_dc_time = 10;
        /// <summary>
        /// Minutes of S0 time required before a long-timer run starts. The shortfall is waited out
        /// with Task.Delay.
        /// </summary>
        static int long_time = 10;

        /// <summary>
        /// Made one-shot in Init, so it fires once per Start and its Enabled flag drops back to
        /// false afterwards.
        /// </summary>
        static System.Timers.Timer ac_timer = new System.Timers.Timer(TimeSpan.FromSeconds(ac_dc_time).TotalMilliseconds);
        /// <summary>
        /// Moment power last went offline. SelectTrainDataToTrain compares it with the current time
        /// to decide whether to stop an AC-triggered run.
        /// </summary>
        static DateTime dc_time = DateTime.Now;

        /// <summary>
        /// Interval is s0_check_time minutes from the config. AutoReset is left at its default of
        /// true, so it keeps firing until the process ends.
        /// </summary>
        static System.Timers.Timer long_timer = new System.Timers.Timer(TimeSpan.FromMinutes(PowerPredictConfig.Instance.s0_check_time).TotalMilliseconds);


        /// <summary>
        /// Records the first-launch and S0-entry times that Long_timer_Elapsed later reads, wires
        /// both timers and starts the long one. Each call adds the handlers again, so more than one
        /// call would make every event fire more than once.
        /// </summary>
        public static void Init()
        {
            PowerModeHelper.Instance.SetFirstLaunchTime();
            PowerModeHelper.Instance.SetOsEnterS0Time();
            // With AutoReset false, Enabled returns to false after Elapsed.
            // SystemEvents_PowerModeChanged relies on that to start the timer again on the next
            // plug-in.
            ac_timer.AutoReset = false;
            ac_timer.Elapsed += Timer_Elapsed;

            long_timer.Elapsed += Long_timer_Elapsed;
            long_timer.Start();
            // The lambda drops the event arguments. The handler reads the current line status
            // itself.
            powerStatus.PowerModeChanged += (sender, e) => SystemEvents_PowerModeChanged();
        }

        /// <summary>
        /// Periodic check that may schedule a long-time training. It skips the tick if a run holds
        /// the lock, if the last training, or the first launch when there has been none, is less
        /// than l_learning_dc_interval minutes old, or if no first-launch time is stored.
        /// </summary>
        static void Long_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool lock_taken = false;
            try
            {
                // This only probes the lock. It is released in the finally below, so Train can
                // take it again later when the delayed task runs.
                lock_taken = Monitor.TryEnter(train_locker);
                if (!lock_taken)
                {
                    Logger.Log(Logger.LogSeverity.Info, "Long_timer_Elapsed Train Runing.");
                    return;
                }
            }
            finally
            {
                if (lock_taken)
                {
                    Monitor.Exit(train_locker);
                }
            }
            /// Train记录最后时间检查
            List<Dictionary<string, object>> resTrainProcess = DataBaseHelper.GetLastTrainProcessData();
            // When training records exist, the UpdatedAt of the last row is the reference time.
            // For example, with an interval of 60 and an update 45 minutes ago, the method returns
            // without training.
            if (resTrainProcess.Count > 0)
            {
                var longest_time = resTrainProcess.Count > 0 ? DateTime.Parse(resTrainProcess.Last()["UpdatedAt"].ToString()) : DateTime.Now;
                if ((DateTime.Now - longest_time).TotalMinutes < PowerPredictConfig.Instance.l_learning_dc_interval)
                {
                    return;
                }
            }
            else
            {
                // With no training record yet, the interval is measured from the first launch
                // time. An empty value gives nothing to measure from, so the tick is skipped.
                string fitstTime = PowerModeHelper.Instance.GetFirstLaunchTime();
                if (string.IsNullOrEmpty(fitstTime))
                {
                    return;
                }
                if ((DateTime.Now - DateTime.Parse(fitstTime)).TotalMinutes < PowerPredictConfig.Instance.l_learning_dc_interval)
                {
                    return;
                }
            }
            /// S0时间检查
            var (is_over_ten, time_span) = PowerModeHelper.Instance.IsOverOsExistTen();
            Logger.Log(Logger.LogSeverity.Info, $"Long_timer_Elapsed  is_over_ten:{is_over_ten}, time_span:{time_span.TotalMinutes}.");
            // No delay when S0 time already passes the check. Otherwise the delay is the rest of
            // long_time. For example, a time_span of 4 minutes gives a delay of 10 − 4 = 6
            // minutes.
            TimeSpan delay_time = TimeSpan.Zero;
            var long_spen = TimeSpan.FromMinutes(long_time);
            if (!is_over_ten)
            {
                delay_time = long_spen - time_span;
            }
            // Fire-and-forget, so the timer thread is not blocked for the delay. Passing true lets
            // Train run even when too little new data has arrived.
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay_time);
                /// Train
                Train(trigger_by_long_time: true);
            });
        }

        /// <summary>
        /// Handles a change of power line status. Going offline records dc_time and cancels any
        /// pending AC countdown, so a plug-in shorter than ac_dc_time seconds never starts
        /// training. Going online starts the countdown unless a run is in progress or a countdown
        /// is already pending. Any other status does nothing.
        /// </summary>
        public static void SystemEvents_PowerModeChanged()
        {
            Logger.Log(Logger.LogSeverity.Info, $"SystemEvents_PowerModeChanged {powerStatus.PowerLineStatus}.");
            if (powerStatus.PowerLineStatus == PowerLineStatus.Offline)
            {
                dc_time = DateTime.Now;
                if (ac_timer.Enabled)
                {
                    ac_timer.Stop();
                }
                Logger.Log(Logger.LogSeverity.Info, "SystemEvents_PowerModeChanged ac_timer interrupted.");
                return;
            }

            if (powerStatus.PowerLineStatus == PowerLineStatus.Online)
            {
                bool lock_taken = false;
                try
                {
                    lock_taken = Monitor.TryEnter(train_locker);
                    if (!lock_taken)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "SystemEvents_PowerModeChanged Train Runing.");
                        return;
                    }
                }
                finally
                {
                    if (lock_taken)
                    {
                        Monitor.Exit(train_locker);
                    }
                }
                // A countdown already running is left as it is, so repeated Online events do not
                // push the start later.
                if (ac_timer.Enabled)
                {
                    return;
                }
                ac_timer.Start();
                Logger.Log(Logger.LogSeverity.Info, "SystemEvents_PowerModeChanged ac_timer started.");
            }
        }
        /// <summary>
        /// Runs when AC has stayed connected for the full countdown. Passing false means Train
        /// proceeds only if enough new rows have built up.
        /// </summary>
        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _ = Task.Run(() =>
              {
                  Train(trigger_by_long_time: false);
              });
        }

        /// <summary>
        /// Runs one training pass if no other pass holds the lock. A caller that finds the lock
        /// taken returns at once without waiting. It compares the newest data id with the count
        /// already learned and trains when the long timer triggered it or the gap reaches a full
        /// group of steps. Exceptions are logged, and the lock is always released.
        /// </summary>
        public static void Train(bool trigger_by_long_time)
        {
            if (Monitor.TryEnter(train_locker))
            {
                try
                {
                    ///训练数据库数据（count），SelectTrainDataToTrain
                    var count = DataBaseHelper.GetLastDataId();
                    Logger.Log(Logger.LogSeverity.Info, $"Train Timer_Elapsed Start. Last Data Id:{count}");
                    // Nothing is trained until the newest id reaches l_Initial1_data. This check
                    // uses the value before rounding.
                    if (count < PowerPredictConfig.Instance.l_Initial1_data)
                    {
                        return;
                    }
                    // Rounds down to a whole number of learning steps. For example, 1234 with a
                    // step of 100 becomes 1200.
                    count = count - (count % PowerPredictConfig.Instance.l_learning_step);

                    DataBaseHelper.GetLastCoeffcientData();
                    var actual_data_count = DataBaseHelper.GetActualDataCount();
                    // Size of a full batch of new data. For example, a step of 100 and a group of
                    // 3 give 300. With count 1200 and actual_data_count 900, diff is 300, so
                    // is_out_data is true.
                    var adapter_length = PowerPredictConfig.Instance.l_learning_step * PowerPredictConfig.Instance.l_learning_group;
                    var diff = count - actual_data_count;
                    var is_out_data = diff >= adapter_length;

                    Logger.Log(Logger.LogSeverity.Info, $"actual_data_count：{actual_data_count}， diff:{diff},trigger_by_long_time:{trigger_by_long_time}, is_out_data:{is_out_data}");

                    if (trigger_by_long_time || is_out_data)
                    {
                        // Marks the run in the registry. The finally writes Stop and the end time
                        // even if training throws. The start time written here survives, because
                        // SetTrainState skips an empty start.
                        SetTrainState(trigger_by_long_time,DateTime.Now.ToString(),string.Empty, "Running");
                        try
                        {
                            SelectTrainDataToTrain(count, actual_data_count, trigger_by_long_time);
                        }
                        finally
                        {
                            SetTrainState(trigger_by_long_time, string.Empty,DateTime.Now.ToString(), "Stop");
                        }
                        Logger.Log(Logger.LogSeverity.Info, $"Train Timer_Elapsed Stop {count >= PowerPredictConfig.Instance.l_Initial2_data}  {actual_data_count >= PowerPredictConfig.Instance.l_Initial2_data}.");
                        
                        // Runs a prediction once either the rounded id or the learned count
                        // reaches l_Initial2_data.
                        if (count >= PowerPredictConfig.Instance.l_Initial2_data || actual_data_count >= PowerPredictConfig.Instance.l_Initial2_data)
                        {
                            AIPredict.PrePredict(true);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.Log(Logger.LogSeverity.Error, "AITrain Timer_Elapsed has an exception :" + exc.Message);
                }
                finally
                {
                    Monitor.Exit(train_locker);
                    Logger.Log(Logger.LogSeverity.Info, "Train Timer_Elapsed End.");
                }
            }
        }

        /// <summary>
        /// Loads the rows for ids up to count and passes them through the LearnigProcess filtering,
        /// app selection and coefficient steps. It builds numeric rows, each carrying an "index"
        /// key, and splits them at random into training and validation sets. Then it walks window
        /// ends from actual_data_count up to count, calling RegressionAndReinforcement on the rows
        /// whose index is at or below each end.
        /// </summary>
        public static void SelectTrainDataToTrain(int count, int actual_data_count, bool trigger_by_long_time)
        {
            TrainDebugInfo.create_log_dir();
            List<Dictionary<string, object>> database_datas = new List<Dictionary<string, object>>();
            database_datas = DataBaseHelper.GetLimitPowerPredictDatas(count);
            LearnigProcess.FilterRawDatas(database_datas);

            TrainDebugInfo.all_from_database(database_datas);

            if (database_datas.Count > 0)
            {
                // The ID of the last loaded row is written to the tool log as the starting point
                // of this run.
                BatteyAIToolHelper.Instance.AddItem($"Train start,last data index : {database_datas.Last()?["ID"]}");
            }

            var pickUpApps = LearnigProcess.SelectPickUpApps(database_datas);
            TrainDebugInfo.picking_up_apps(pickUpApps);
            BatteyAIToolHelper.Instance.AddItem($"picking_up_apps ...");

            var filteredDatas = LearnigProcess.GetBaseTrainDatas(database_datas, pickUpApps);
            TrainDebugInfo.data_filte_by_pick_up(filteredDatas);

            BatteyAIToolHelper.Instance.AddItem($"filyer by picking_up_apps ...");

            LearnigProcess.RefreshCoeffcientDict(filteredDatas, count);
            TrainDebugInfo.apps_coeffcient();

            BatteyAIToolHelper.Instance.AddItem("calculate coeffcient ...");
            List<Dictionary<string, double>> filteredList = LearnigProcess.GetFilteredList(filteredDatas);

            // An empty list ends the run before any window is trained, so actual_data_count stays
            // unchanged and the same range is tried again next time.
            if (filteredList.Count == 0)
            {
                Logger.Log(Logger.LogSeverity.Info, "SelectTrainDataToTrain train_datas length is 0");
                return;
            }

            List<Dictionary<string, double>> train_datas = new List<Dictionary<string, double>>();
            List<Dictionary<string, double>> validation_datas = new List<Dictionary<string, double>>();
            // Each row goes to training with probability about 0.75, independently of the others.
            // A new Random is created per call, so the split differs from run to run.
            Random random = new Random();
            foreach (Dictionary<string, double> value in filteredList)
            {
                if (random.NextDouble() <= 0.75)
                { // 75% 的概率
                    train_datas.Add(value);
                }
                else
                {
                    validation_datas.Add(value);
                }
            }
            // Windows grow from the last learned count. For example, with actual_data_count 900,
            // count 1200 and a step of 100, the ends are 1000, 1100 and 1200. The loop condition
            // then fails once start equals count.
            int start = actual_data_count;
            for (int i = 0; start < count; i++)
            {
                // Applies only to AC-triggered runs. If the machine has been on battery longer
                // than ac_dc_time seconds, the remaining windows are dropped. Finished windows
                // have already stored their end as the actual data count, so a later run resumes
                // from there.
                if (!trigger_by_long_time && powerStatus.PowerLineStatus == PowerLineStatus.Offline)
                {
                    var del = DateTime.Now - dc_time;
                    if (del.TotalSeconds > ac_dc_time)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "SelectTrainDataToTrain interrupted");
                        return;
                    }
                }
                // On the very first training the first window ends at l_Initial1_data rather than
                // one step in. For example, with Initial1 500, a step of 100 and count 800, the
                // ends are 500, 600, 700 and 800.
                if (i == 0 && actual_data_count == 0)
                {
                    start = PowerPredictConfig.Instance.l_Initial1_data;
                }
                else
                {
                    start = start + PowerPredictConfig.Instance.l_learning_step;
                }
                // Rounding can push count below the first window. For example, Initial1 550, a raw
                // id of 580 and a step of 100 give count 500, so start 550 exceeds it and nothing
                // is trained.
                if (start > count)
                {
                    break;
                }

                Logger.Log(Logger.LogSeverity.Info, $"SelectTrainDataToTrain start:{start}");
                // Rows are cumulative. Each window trains on every row up to its end, not just the
                // newest step.
                var train_datas_currey = train_datas.Where(v => v["index"] <= start).ToList();
                var validation_datas_current = validation_datas.Where(v => v["index"] <= start).ToList();
                // Advances the global cycle counter before each window. RegressionAndReinforcement
                // derives its totalLearning offset and record tags from that counter.
                PowerPredictConfig.Instance.AddCycle();
                RegressionAndReinforcement(train_datas_currey, validation_datas_current, start);
            }
        }

        public static void Train_Obsolete(List<Dictionary<string, object>> datas, int last_data_count)
        {
            Logger.Log(Logger.LogSeverity.Info, "========== Train begin ==========");
            try
            {
                PowerPredictConfig.Instance.AddCycle();

                TrainDebugInfo.create_log_dir();
                LearnigProcess.FilterRawDatas(datas);

                TrainDebugInfo.all_from_database(datas);

                if (datas.Count > 0)
                {
                    BatteyAIToolHelper.Instance.AddItem($"Train start,last data index : {datas.Last()?["ID"]}");
                }

                var pickUpApps = LearnigProcess.SelectPickUpApps(datas);
                TrainDebugInfo.picking_up_apps(pickUpApps);
                BatteyAIToolHelper.Instance.AddItem($"picking_up_apps ...");

                var filteredDatas = LearnigProcess.GetBaseTrainDatas(datas, pickUpApps);
                TrainDebugInfo.data_filte_by_pick_up(filteredDatas);

                BatteyAIToolHelper.Instance.AddItem($"filyer by picking_up_apps ...");

                LearnigProcess.RefreshCoeffcientDict(filteredDatas, last_data_count);
                TrainDebugInfo.apps_coeffcient();

                BatteyAIToolHelper.Instance.AddItem("calculate coeffcient ...");
                List<Dictionary<string, double>> filteredList = LearnigProcess.GetFilteredList(filteredDatas);
                TrainDebugInfo.all_data_for_train(filteredList);

                List<Dictionary<string, double>> train_datas = new List<Dictionary<string, double>>();
                List<Dictionary<string, double>> validation_datas = new List<Dictionary<string, double>>();

                if (filteredList.Count == 0)
                {
                    Logger.Log(Logger.LogSeverity.Info, "AITrain filteredOriginalList length is 0");
                    return;
                }

                Random random = new Random();
                foreach (Dictionary<string, double> value in filteredList)
                {
                    if (random.NextDouble() <= 0.75)
                    { // 75% 的概率
                        train_datas.Add(value);
                    }
                    else
                    {
                        validation_datas.Add(value);
                    }
                }


            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Train has an exception :" + e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "Train End");
        }

        /// <summary>
        /// Trains one window by a reinforcement-style search over sets of feature headers. It picks
        /// a starting node, then for up to l_cycle_time cycles evaluates added and dropped header
        /// combinations through Reinforcement and moves to a chosen next node. Every visited node
        /// is appended to optimizeValues. At the end it saves the best record and all records. The
        /// finally always stores actual_data_count, which is the window end, even when the search
        /// throws, so a failing window is not retried.
        /// </summary>
        public static void RegressionAndReinforcement(List<Dictionary<string, double>> filteredList, List<Dictionary<string, double>> validationList, int actual_data_count)
        {
            Logger.Log(Logger.LogSeverity.Info, "RegressionAndReinforcement Start");
            try
            {
                TrainDebugInfo.train_validation_datas(filteredList, validationList, actual_data_count);

                int headerLength = filteredList[0].Keys.Count;

                List<LearningInformation> optimizeValues = new List<LearningInformation>();
                // Search parameters come from the config. All candidate and proceeded keys start
                // null with zero V and Q. The choice of next node after each cycle depends on the
                // first and second proceeded keys held here.
                NextActionInformation nextActionInformation = new NextActionInformation();
                nextActionInformation.Lambda = PowerPredictConfig.Instance.l_lambda;
                nextActionInformation.Gamma1 = PowerPredictConfig.Instance.l_gamma1;
                nextActionInformation.Gamma2 = PowerPredictConfig.Instance.l_gamma2;
                nextActionInformation.candidatedKey = null;
                nextActionInformation.candidatedV = 0;
                nextActionInformation.candidatedQ = 0;
                nextActionInformation.firstProceededKey = null;
                nextActionInformation.firstProceededV = 0;
                nextActionInformation.firstProceededQ = 0;
                nextActionInformation.secondProceededKey = null;
                nextActionInformation.secondProceededV = 0;
                nextActionInformation.secondProceededQ = 0;
                string proceededKey = null;

                // Learned records from earlier runs. Only the third branch below copies them into
                // optimizeValuesForSearch, so the other two branches start the search with an
                // empty search list.
                optimizeValues = BasicProcess.GetLearningInformations();
                List<LearningInformation> optimizeValuesForSearch = new List<LearningInformation>();
                Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> currentHeaders = new Dictionary<string, List<string>>();

                currentHeaders = LearnigProcess.GetCurrentHeader(filteredList);

                #region S0节点添加

                //load initial weight
                List<Dictionary<string, double>> initial_weights = InitialParamHelper.Instance.GetInitialParams();

                // Initial weights exists and it is first train
                if (initial_weights.Count > 0 && PowerPredictConfig.Instance.IsFirstTrain())
                {
                    headers = LearnigProcess.GetCurrentHeader(initial_weights);
                    nextActionInformation.candidatedKey = headers.FirstOrDefault().Key;
                    proceededKey = nextActionInformation.candidatedKey;
                }
                //The learning information List is empty
                else if (optimizeValues.Count == 0 || optimizeValues.Max(v => v.V) <= 0)
                {
                    headers = LearnigProcess.GetCurrentHeader(filteredList);
                    nextActionInformation.candidatedKey = headers.FirstOrDefault().Key;
                    proceededKey = nextActionInformation.candidatedKey;
                }
                else
                {
                    #region 训练记录，选择下个traing起始点
                    List<Dictionary<string, double>> finalweights = new List<Dictionary<string, double>>();
                    // Deep copies via Clone, so the search can change V and weights without
                    // touching the records that SaveAllWeights writes later.
                    optimizeValuesForSearch = optimizeValues.Select(v => (LearningInformation)v.Clone()).ToList();

                    List<string> targetHeaders;
                    // With option 1, the start node is the last node of the stored path. With
                    // other options, it is the non-initial record with the highest V. Because
                    // candidatedV starts at 0, only a strictly positive V can be chosen.
                    if (PowerPredictConfig.Instance.option == 1)
                    {
                        LearningInformation append = optimizeValues.LastOrDefault();
                        nextActionInformation.candidatedKey = append.Hash;
                        nextActionInformation.candidatedV = append.V;
                        nextActionInformation.firstProceededKey = append.Hash;
                        nextActionInformation.firstProceededV = append.V;
                        finalweights = append.HeaderWeights;
                    }
                    else
                    {
                        foreach (LearningInformation currentPair in optimizeValues) //optimizeValues is the learned db
                        {
                            if (currentPair.isInitial())
                            {
                                continue;
                            }

                            if (currentPair.V > nextActionInformation.candidatedV)
                            {
                                nextActionInformation.candidatedKey = currentPair.Hash;
                                nextActionInformation.candidatedV = currentPair.V;
                                finalweights = currentPair.HeaderWeights;
                            }
                        }
                    }
                    // Rebuilds the header list from the chosen weights and leaves out "Constant".
                    // This loop is the same as ParseHeaders.
                    targetHeaders = new List<string>();
                    foreach (var currentWeight in finalweights)
                    { //add final weight
                        foreach (KeyValuePair<string, double> pair in currentWeight)
                        {
                            if (pair.Key != "Constant")
                            {
                                targetHeaders.Add(pair.Key);
                            }
                        }
                    }
                    proceededKey = nextActionInformation.candidatedKey;
                    headers[proceededKey] = targetHeaders;
                    #endregion
                }
                // When later training has drifted to a header count outside [l_wnum_under,
                // l_wnum_upper], the search restarts from the initial-weight headers.
                if (initial_weights.Count > 0 && !PowerPredictConfig.Instance.IsFirstTrain() && IsHeadersAbnormal(headers))
                {
                    headers = LearnigProcess.GetCurrentHeader(initial_weights);
                    nextActionInformation.candidatedKey = headers.FirstOrDefault().Key;
                    proceededKey = nextActionInformation.candidatedKey;
                }

                // Every header gets a placeholder weight of -1. On the first training this becomes
                // a "$key$" record with TotalLearning 0, which marks the start of the path.
                List<Dictionary<string, double>> initial_weights2 = headers[proceededKey].Select(v => new Dictionary<string, double>() { { v, -1 } }).ToList();
                if (PowerPredictConfig.Instance.IsFirstTrain())
                {
                    LearningInformation append = new LearningInformation() { Hash = "$" + proceededKey + "$", HeaderWeights = initial_weights2, TotalLearning = 0, Past = false };
                    optimizeValues.Add(append);
                }

                #endregion

                var startWeight = headers.FirstOrDefault().Value.Count();

                //Initial the number of cycles for training.
                int cycle = 0;
                // Keeps totalLearning counting across windows. For example, with cycle 3 and
                // l_cycle_time 20 it starts at 40, so the first iteration uses 41.
                int totalLearning = (PowerPredictConfig.Instance.cycle - 1) * (PowerPredictConfig.Instance.l_cycle_time); 
                int incOrDec = 0;
                // The search needs more than two headers. For example, five headers allow cycles,
                // while two headers skip the loop and go straight to saving.
                while (cycle < PowerPredictConfig.Instance.l_cycle_time && startWeight - 2 > 0)
                {
                    cycle++;
                    totalLearning++;
                    Dictionary<string, List<string>> currentHeaders2 = new Dictionary<string, List<string>>();
                    // Shallow copy. The keys are copied, but each list is still shared with
                    // headers until it is replaced by the new lists assigned below.
                    currentHeaders2 = new Dictionary<string, List<string>>(headers);
                    stopwatch.Restart();

                    var actionHeadersList = Reinforcement.GetAddCombinations(headers, proceededKey, currentHeaders);
                    foreach (var item in actionHeadersList)
                    {
                        currentHeaders2[item.Key] = new List<string>(item.Value);
                    }
                    incOrDec = 1;
                    // Scores the combinations with one header added, marked +1. The result is
                    // updated in optimizeValuesForSearch and nextActionInformation.
                    Reinforcement.DecrIncParameters(filteredList, validationList, incOrDec, actionHeadersList, currentHeaders, optimizeValuesForSearch, nextActionInformation, totalLearning);

                    // Scores combinations with one header fewer, marked −1. Their size is
                    // startWeight − 1.
                    var dropHeadersList = Reinforcement.GetCombinations2(headers, proceededKey, startWeight - 1);
                    foreach (var item in dropHeadersList)
                    {
                        currentHeaders2[item.Key] = new List<string>(item.Value);
                    }
                    incOrDec = -1;
                    Reinforcement.DecrIncParameters(filteredList, validationList, incOrDec, dropHeadersList, currentHeaders, optimizeValuesForSearch, nextActionInformation, totalLearning);

                    // Option 1 also scores the current node itself, marked 0, so staying where it
                    // is can compete with its neighbours.
                    if (PowerPredictConfig.Instance.option == 1)
                    {
                        currentHeaders2[proceededKey] = new List<string>(headers[proceededKey]);
                        incOrDec = 0;
                        Reinforcement.DecrIncParameters(filteredList, validationList, incOrDec, headers, currentHeaders, optimizeValuesForSearch, nextActionInformation, totalLearning);
                    }

                    BatteyAIToolHelper.Instance.AddItem($"Cycle:{PowerPredictConfig.Instance.cycle}, totalLLearning:{totalLearning},CurrProcessKey:{proceededKey}.");

                    Dictionary<string, List<string>> headerTargets = new Dictionary<string, List<string>>();
                    bool found = false;
                    try
                    {
                        // Picks the next node. With two proceeded keys, any key missing from
                        // currentHeaders2 is rebuilt from its stored weights, and then the greedy
                        // coin chooses between them. With one key, that key is used, rebuilding it
                        // if needed. If no key is set, headers and proceededKey stay as they are.
                        if (nextActionInformation.firstProceededKey != null)
                        {
                            if (nextActionInformation.secondProceededKey != null)
                            {
                                found = false;
                                if (!currentHeaders2.ContainsKey(nextActionInformation.firstProceededKey)
                                    || !currentHeaders2.ContainsKey(nextActionInformation.secondProceededKey)) //new nextaction header combination
                                {
                                    found = true;
                                    if (!currentHeaders2.ContainsKey(nextActionInformation.firstProceededKey))
                                    {
                                        LearningInformation firstInfo = optimizeValuesForSearch.LastOrDefault(x => x.Hash == nextActionInformation.firstProceededKey);
                                        List<Dictionary<string, double>> firstWeights = null;
                                        if (firstInfo != null && firstInfo.HeaderWeights != null)
                                        {
                                            firstWeights = firstInfo.HeaderWeights;
                                        }
                                        if (firstWeights != null)
                                        {
                                            List<string> headerWeights = ParseHeaders(firstWeights);
                                            currentHeaders2.Add(nextActionInformation.firstProceededKey, headerWeights);
                                        }
                                        else
                                        {
                                            // The first key has no stored weights, so it cannot be
                                            // rebuilt. This turns off the greedy choice below and
                                            // leads to the error log.
                                            found = false;
                                        }
                                    }

                                    if (!currentHeaders2.ContainsKey(nextActionInformation.secondProceededKey))
                                    {
                                        LearningInformation secondInfo = optimizeValuesForSearch.LastOrDefault(x => x.Hash == nextActionInformation.secondProceededKey);
                                        List<Dictionary<string, double>> secondWeights = null;
                                        if (secondInfo != null && secondInfo.HeaderWeights != null)
                                        {
                                            secondWeights = secondInfo.HeaderWeights;
                                        }
                                        if (secondWeights != null)
                                        {
                                            List<string> headerWeights = ParseHeaders(secondWeights);
                                            currentHeaders2.Add(nextActionInformation.secondProceededKey, headerWeights);
                                        }
                                        else if (found)
                                        {
                                            headerTargets[nextActionInformation.firstProceededKey] = currentHeaders2[nextActionInformation.firstProceededKey];
                                            headers = headerTargets;
                                            proceededKey = nextActionInformation.firstProceededKey;
                                        }
                                    }
                                }
                                else
                                { // a node has already falied twice
                                    found = true;
                                }

                                bool is_first_greedy = false;
                                if (found)
                                {
                                    // Returns true with a probability set by l_greedy. True picks
                                    // the first proceeded key, and false picks the second.
                                    is_first_greedy = BasicProcess.GetRandomBoolean(PowerPredictConfig.Instance.l_greedy);
                                    BatteyAIToolHelper.Instance.AddItem($"Cycle:{PowerPredictConfig.Instance.cycle}, totalLLearning:{totalLearning},firstProceededKey Select:{is_first_greedy}.");
                                    if (is_first_greedy)
                                    {
                                        headerTargets[nextActionInformation.firstProceededKey] = currentHeaders2[nextActionInformation.firstProceededKey];
                                        headers = headerTargets;
                                        proceededKey = nextActionInformation.firstProceededKey;
                                    }
                                    else
                                    {
                                        headerTargets[nextActionInformation.secondProceededKey] = currentHeaders2[nextActionInformation.secondProceededKey];
                                        headers = headerTargets;
                                        proceededKey = nextActionInformation.secondProceededKey;
                                    }
                                }
                                else
                                {
                                    Logger.Log(Logger.LogSeverity.Error, "Action Key is not in actionHeadersList");
                                }
                            }
                            else if (currentHeaders2.ContainsKey(nextActionInformation.firstProceededKey))
                            {
                                headerTargets[nextActionInformation.firstProceededKey] = currentHeaders2[nextActionInformation.firstProceededKey];
                                headers = headerTargets;
                                proceededKey = nextActionInformation.firstProceededKey;
                            }
                            else
                            {
                                LearningInformation firstInfo = optimizeValuesForSearch.LastOrDefault(x => x.Hash == nextActionInformation.firstProceededKey);
                                List<Dictionary<string, double>> firstWeights = null;
                                if (firstInfo != null && firstInfo.HeaderWeights != null)
                                {
                                    firstWeights = firstInfo.HeaderWeights;
                                }
                                if (firstWeights != null)
                                {
                                    List<string> firstweightHeaders = ParseHeaders(firstWeights);
                                    currentHeaders2.Add(nextActionInformation.firstProceededKey, firstweightHeaders);
                                    headerTargets[nextActionInformation.firstProceededKey] = firstweightHeaders;
                                    headers = headerTargets;
                                    proceededKey = nextActionInformation.firstProceededKey;
                                }
                                else
                                {
                                    Logger.Log(Logger.LogSeverity.Error, "Key " + nextActionInformation.firstProceededKey + " not found and cannot be loaded");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Error, "proceededKey exit but not having weight: " + ex.Message);
                    }

                    BatteyAIToolHelper.Instance.AddItem($"Cycle:{PowerPredictConfig.Instance.cycle}, totalLLearning:{totalLearning},NextKey:{proceededKey}.");

                    // Appends a copy of the chosen node, tagged with the current cycle and
                    // totalLearning, to the visited path. With option 1, the final target is the
                    // last entry of this path.
                    LearningInformation nextKeyInformation = optimizeValuesForSearch.LastOrDefault(x => x.Hash == proceededKey);
                    if (nextKeyInformation != null)
                    {
                        var newIf = nextKeyInformation.Copy();
                        newIf.Cycle = PowerPredictConfig.Instance.cycle;
                        newIf.TotalLearning = totalLearning;
                        optimizeValues.Add(newIf);
                    }

                    BatteyAIToolHelper.Instance.AddItem($"Selected Hash " + proceededKey + ".");

                    if (PowerPredictConfig.Instance.option == 2)
                    {
                        Reinforcement.UpdateCurrentNodeAfterSelect(filteredList, validationList, optimizeValuesForSearch, nextActionInformation, headers, nextKeyInformation, totalLearning);
                    }

                    stopwatch.Stop();
                    BatteyAIToolHelper.Instance.AddItem($"Cycle:{PowerPredictConfig.Instance.cycle}, totalLLearning:{totalLearning}, End.Spend Time:{stopwatch.Elapsed.TotalSeconds}");

                    // Recomputed from the new node. A node without headers ends the search early.
                    // Otherwise the loop check stops the search once two or fewer headers remain.
                    startWeight = headers.FirstOrDefault().Value.Count();
                    if (startWeight == 0)
                    {
                        break;
                    }
                }

                LearningInformation targetInfo = null;
                // Option 1 saves the last visited node. Other options save the searched record
                // with the highest V. targetInfo can be null, which the log line handles with ?. .
                if (PowerPredictConfig.Instance.option == 1)
                {
                    targetInfo = optimizeValues.LastOrDefault();
                }
                else
                {
                    targetInfo = optimizeValuesForSearch.OrderByDescending(v => v.V).FirstOrDefault();
                }
                TrainDebugInfo.train_best_weights(targetInfo);
                Logger.Log(Logger.LogSeverity.Info, $"Train OptimizedInformation NULL:{targetInfo?.V}");
                #region SavebestPath
                BasicProcess.SaveBestWeight(targetInfo);
                #endregion

                #region Save path-wieght
                BasicProcess.SaveAllWeights(optimizeValues);

                #endregion

                TrainDebugInfo.train_selected_information(actual_data_count);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "RegressionAndReinforcement has an exception :" + e.Message);
            }
            finally
            {
                // Stores the window end as learned, whatever the outcome. It also clears the debug
                // list so the next window starts empty.
                DataBaseHelper.UpdateActualDataCount(actual_data_count);
                stopwatch?.Stop();
                TrainDebugInfo.all_learns.Clear();
            }

            Logger.Log(Logger.LogSeverity.Info, "RegressionAndReinforcement End");
        }

        /// <summary>
        /// Returns true when the first header group has more than l_wnum_upper or fewer than
        /// l_wnum_under headers. An empty dictionary gives a null Value, which throws, and the
        /// catch turns that into false.
        /// </summary>
        private static bool IsHeadersAbnormal(Dictionary<string, List<string>> currentHeaders2)
        {
            var res = false;
            try
            {
                var wnum = currentHeaders2.FirstOrDefault().Value.Count;
                Logger.Log(Logger.LogSeverity.Info, $"IsHeadersAbnormal currentHeaders2 num:{wnum}");
                if(wnum> PowerPredictConfig.Instance.l_wnum_upper || wnum < PowerPredictConfig.Instance.l_wnum_under)
                {
                    res = true;
                }
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error,"IsHeadersAbnormal has an exception :" + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Flattens every weight dictionary into one list of keys, in order, leaving out
        /// "Constant". Duplicates are kept. For example, [{A:0.2},{B:1.1, Constant:3}] gives [A,
        /// B].
        /// </summary>
        private static List<string> ParseHeaders(List<Dictionary<string, double>> headerWeights)
        {
            List<string> targetHeaders = new List<string>();
            foreach (var currentWeight in headerWeights)
            { //add stored header weight (final weight will be overwritten)
                foreach (KeyValuePair<string, double> pair in currentWeight)
                {
                    if (pair.Key != "Constant")
                    {
                        targetHeaders.Add(pair.Key);
                    }
                }
            }
            return targetHeaders;
        }

        /// <summary>
        /// Writes the trigger ("LongTime" or "AC"), start, end and state to a fixed subkey under
        /// HKEY_LOCAL_MACHINE. An empty start is not written, so the Stop call keeps the start of
        /// the Running call. The end is always written, which clears it to empty while running. Any
        /// exception, such as missing rights to write that hive, is swallowed so that training goes
        /// on.
        /// </summary>
        private static void SetTrainState(bool trigger_by_long_time, string start, string end, string state)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CALTETIX\\DataCollection\\Train"))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("trigger", trigger_by_long_time ? "LongTime" : "AC");
                        if (!string.IsNullOrEmpty(start))
                        {
                            registryKey.SetValue("start", start);
                        }
                        registryKey.SetValue("end", end);
                        registryKey.SetValue("state", state);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
