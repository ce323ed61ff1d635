/*
 * Turns per-network connection records into half-hour presence tables and infers from them when
 * the device is at a base or outside, a work and home time, and a charge mode per day and per
 * weekday. Records go through MakeDataMax2 or MakeDataMaxNew into NetworkResultMax objects.
 * FillingMaxNew closes short gaps, and TramsformMaxNew weights days by age and sets each net's
 * mean time. The Divide methods tag nets, and FindWorkAndMoveDataMaxNew and InferTemporaryModeMax
 * read those tags, so each step needs fields the one before sets. The static fields carry values
 * between calls, and most methods log and swallow exceptions, leaving results partly built.
 */
using Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite;
using SmartChargePlus.NetworkAnalyze;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace SmartChargePlus.Helper
{
    public class NetworkHelper
    {
        /// <summary>
        /// Share of observed days that had any presence, set by the last StepType.Day call of
        /// TramsformMaxNew. Non-Day calls reuse it, and InferUserModleMax scales it into its
        /// low-usage test. It stays 0 until a Day call runs.
        /// </summary>
        public static double last_active_rate = 0;
        /// <summary>
        /// Divisor of the active rate, set by a Day call of TramsformMaxNew: the elapsed days (at
        /// least 1), or the expiry day count when overData is set. InferUserModleMax passes it to
        /// SmartStandbyHelper.
        /// </summary>
        public static int all_day = 0;
        /// <summary>
        /// Maps a DayOfWeek number (0 = Sunday) to every date seen on that weekday and the summed
        /// age weights of all nets present on that date. CalculateWeekAppearRate adds to it across
        /// calls. HandleUserModeWeekMax reads it and clears it in its finally block, so it must be
        /// refilled before each weekly pass.
        /// </summary>
        public static Dictionary<int, Dictionary<DateTime, double>> dayAttenuationDict = new Dictionary<int, Dictionary<DateTime, double>>();
        /// <summary>
        /// Builds one NetworkResultMax per netId, with one DayDataMax per calendar date whose table
        /// runs from the divider hour to the divider hour of the next date. Slots at or after the
        /// divider come from usableDatas at index 2*hour, plus 1 for the second half hour. The
        /// early hours of the following date come from next_totalDatas and land past slot 48.
        /// Records in usableDatas before the divider are not placed. Each net's result is appended
        /// only after all its days are built, so an exception keeps only the nets already finished.
        /// </summary>
        public static void MakeDataMax2(List<NetworkData> usableDatas, List<NetworkData> next_totalDatas, List<NetworkResultMax> networkResults)
        {
            try
            {
                // Empty input adds nothing to networkResults.
                if (usableDatas.Count() == 0) return;
                // Hour at which a day's table starts; hours before it belong to the previous
                // date's table.
                int divider = ObjectManager.GeSmartchargeConfigInstance().day_night_divider;
                foreach (var networkData in usableDatas.GroupBy(x => x.netId))
                {
                    NetworkResultMax networkResult = new NetworkResultMax();
                    networkResult.netId = networkData.Key;
                    // Each date group becomes one table, even when all its own records fall before
                    // the divider and leave it empty.
                    foreach (var dayData in networkData.GroupBy(x => x.recordDate.Date))
                    {
                        DayDataMax dayDataMax = new DayDataMax();
                        dayDataMax.recordDate = dayData.Key;
                        foreach (var networkDetail in dayData)
                        {
                            int x = 0;
                            // Half-hour time of the record, where half adds 0.5 hours. Example:
                            // hour 21 and half 1 give 21.5, which maps to slot 43.
                            double hh = networkDetail.hour + 0.5 * networkDetail.half;
                            if (hh >= divider)
                            {
                                x = (int)(2 * hh);
                                // times marks presence with 1, while acArray and meetArray keep
                                // the record's values. A later record in the same slot overwrites
                                // the earlier values.
                                dayDataMax.times[x] = 1;
                                dayDataMax.acArray[x] = networkDetail.ac;
                                dayDataMax.meetArray[x] = networkDetail.meeting;
                                // recordCount counts every placed record, including ones that
                                // overwrite a slot, and later divides the ac total in
                                // DivideBaseAndOutdoorMaxNew.
                                networkResult.recordCount++;
                            }
                        }
                        // The next calendar date, whose early hours belong to this date's table.
                        DateTime nextDate = dayData.First().recordDate.AddDays(1).Date;
                        int netId = dayData.First().netId;
                        // Only records of the same net count here. The filter tests hour, not the
                        // half-hour value.
                        var nextDayDatas = next_totalDatas.Where(v => (v.netId == netId && v.recordDate.Date == nextDate && v.hour < divider));
                        if (nextDayDatas.Count() > 0)
                        {
                            foreach (var networkDetail in nextDayDatas)
                            {
                                int x = 0;
                                double hh = networkDetail.hour + 0.5 * networkDetail.half;
                                // Early hours are shifted by 24 so they follow the evening slots.
                                // Example: with divider 4, a 02:30 record on the next date gives
                                // 2*(2.5+24) = slot 53.
                                x = (int)(2 * (hh + 24));
                                dayDataMax.times[x] = 1;
                                dayDataMax.acArray[x] = networkDetail.ac;
                                dayDataMax.meetArray[x] = networkDetail.meeting;
                                networkResult.recordCount++;
                            }
                        }

                        networkResult.dayDatas.Add(dayDataMax);
                    }
                    networkResults.Add(networkResult);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MakeDataMax2 Has An Exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds the same tables from a single record list. Slots at or after the divider go to
        /// the record's own date, and earlier slots go past slot 48 of the previous date's table.
        /// That table is looked up among the ones already built for this net, so date groups must
        /// arrive in ascending order for each date to get a single entry. A missing previous date
        /// is created only when it is not earlier than first.Date; otherwise those early records
        /// are not placed.
        /// </summary>
        public static void MakeDataMaxNew(List<NetworkData> usableDatas, List<NetworkResultMax> networkResults, DateTime first)
        {
            try
            {
                if (usableDatas.Count() == 0) return;
                int divider = ObjectManager.GeSmartchargeConfigInstance().day_night_divider;
                foreach (var networkData in usableDatas.GroupBy(x => x.netId))
                {
                    NetworkResultMax networkResult = new NetworkResultMax();
                    networkResult.netId = networkData.Key;
                    List<NetworkData> networkDatas = networkData.ToList();

                    var grops = networkData.GroupBy(x => x.recordDate.Date).ToList();
                    int count = networkData.GroupBy(x => x.recordDate.Date).Count();

                    foreach (var dayData in networkData.GroupBy(x => x.recordDate.Date))
                    {
                        DayDataMax dayDataMax = new DayDataMax();
                        dayDataMax.recordDate = dayData.Key;
                        DateTime lastDate = dayDataMax.recordDate.AddDays(-1).Date;
                        // The lookup sees only tables added earlier in this loop for the same net.
                        var lastData = networkResult.dayDatas.Where(v => v.recordDate.Date == lastDate)?.FirstOrDefault();
                        foreach (var networkDetail in dayData)
                        {
                            int x = 0;
                            double hh = networkDetail.hour + 0.5 * networkDetail.half;
                            if (hh >= divider)
                            {
                                x = (int)(2 * hh);
                                dayDataMax.times[x] = 1;
                                dayDataMax.acArray[x] = networkDetail.ac;
                                dayDataMax.meetArray[x] = networkDetail.meeting;
                                networkResult.recordCount++;
                            }
                            else
                            {
                                x = (int)(2 * (hh + 24));
                                // A previous date with no records of its own gets an empty table
                                // here, unless it is earlier than first.Date.
                                if (lastData == null && lastDate >= first.Date)
                                {
                                    lastData = new DayDataMax();
                                    lastData.recordDate = lastDate;
                                    networkResult.dayDatas.Add(lastData);
                                    Console.WriteLine(string.Format("{0} - add - {1} - {2}", dayData.Key, lastDate, networkResult.dayDatas.Count));
                                }
                                if (lastData != null)
                                {
                                    lastData.times[x] = 1;
                                    lastData.acArray[x] = networkDetail.ac;
                                    lastData.meetArray[x] = networkDetail.meeting;
                                    networkResult.recordCount++;
                                }
                            }
                        }
                        // Added after its own records are placed, so the next date can find it as
                        // its previous day and write its early hours into the upper slots.
                        networkResult.dayDatas.Add(dayDataMax);
                    }
                    networkResults.Add(networkResult);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MakeDataMaxNew Has An Exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Closes short gaps in each day's table. When two consecutive occupied slots have at most
        /// the configured number of empty slots between them, those slots are marked occupied and
        /// copy ac and meeting from the earlier slot. A gap stays open if any other net has
        /// presence anywhere inside it on the same date. Tables change in place, so a net processed
        /// later sees fills already made for earlier nets, and these can block its own fills.
        /// </summary>
        public static void FillingMaxNew(List<NetworkResultMax> networkResults)
        {
            try
            {
                // The configured seconds in half-hour slots. Example: 10800 s gives 6 slots.
                int three_hour = (int)(TimeSpan.FromSeconds(ObjectManager.GeSmartchargeConfigInstance().c_fill_free_space).TotalHours * 2);
                foreach (var networkResult in networkResults)
                {
                    foreach (var dayData in networkResult.dayDatas)
                    {
                        int start = -1;
                        // Tables of every other net for the same date; presence in any of them
                        // vetoes a fill.
                        var anotherNetworkDays = networkResults.Where(v => v.netId != networkResult.netId).SelectMany(x => x.dayDatas).Where(y => y.recordDate.Date == dayData.recordDate.Date).ToList();
                        for (int i = 0; i < dayData.times.Length; i++)
                        {
                            if (dayData.times[i] == 1)
                            {
                                // i - start - 1 empty slots lie between the two, and up to
                                // three_hour of them are allowed. Example: with three_hour 6,
                                // occupied slots 10 and 17 leave 6 empty slots, which are filled;
                                // slots 10 and 18 leave 7, which are not.
                                if (start != -1 && i - start <= three_hour + 1)
                                {
                                    bool fill = true;
                                    foreach (var anotherNetworkDay in anotherNetworkDays)
                                    {
                                        for (int j = start + 1; j < i; j++)
                                        {
                                            if (anotherNetworkDay.times[j] == 1)
                                            {
                                                fill = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (fill)
                                    {
                                        for (int j = start + 1; j < i; j++)
                                        {
                                            if (dayData.times[j] == 0)
                                            {
                                                LogUtil.Logger.Info(string.Format("3 hour fill , netId: {0}, date:{1}, timePoint:{2}", networkResult.netId, dayData.recordDate.Date, j));
                                                dayData.times[j] = 1;
                                                // Filled slots take the earlier neighbour's values
                                                // and raise recordCount like placed records, so they
                                                // weigh into the ac rate and every later statistic.
                                                dayData.acArray[j] = dayData.acArray[start];
                                                dayData.meetArray[j] = dayData.meetArray[start];
                                                networkResult.recordCount++;
                                            }
                                        }
                                    }
                                }
                                // start moves to each occupied slot whether or not the gap was
                                // filled, so only adjacent occupied pairs are compared.
                                start = i;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("FillingMaxNew Has An Exception:" + ex.Message);
            }
        }
        /// <summary>
        /// Weights every day table by its age and sums the weights per slot into each net's
        /// staticCountArray, then sets the net's staticCount and meanTime, the weighted mean hour
        /// of presence. Values are added onto the net's existing arrays and meanTime, so each
        /// result object is meant to pass through once. The active rate that shapes the age curve
        /// is computed only when stepType is Day; other steps reuse last_active_rate.
        /// </summary>
        public static void TramsformMaxNew(List<NetworkData> totalDatas, List<NetworkResultMax> networkResults, StepType stepType, DateTime first, bool overData)
        {
            try
            {
                // Empty input returns without changing the static fields.
                if (totalDatas.Count == 0 || networkResults.Count == 0) return;
                int tableLength = ObjectManager.GeSmartchargeConfigInstance().GetTableLength();
                int divider = ObjectManager.GeSmartchargeConfigInstance().day_night_divider;
                // d shifts the age at which the weight falls to one half, and a sets how steeply
                // it drops around that age.
                double d = ObjectManager.GeSmartchargeConfigInstance().c_attenuation_d;
                double a = ObjectManager.GeSmartchargeConfigInstance().c_attenuation_a;
                int expiredNumber = ObjectManager.GeSmartchargeConfigInstance().c_expired_db_delete;
                


                DateTime checkDate = DateTime.Now;
                double active_rate = 0;
                if (stepType == StepType.Day)
                {
                    DateTime firstDate = new DateTime();
                    // A first record before the divider belongs to the previous date's table, so
                    // counting starts one day earlier, unless its date is not after first. This
                    // relies on the first record being the earliest.
                    if (totalDatas.First().hour < divider && totalDatas.First().recordDate.Date > first)
                    {
                        firstDate = totalDatas.First().recordDate.AddDays(-1).Date;
                    }
                    else
                    {
                        firstDate = totalDatas.First().recordDate.Date;
                    }

                    if (overData)
                    {
                        // With overData set, the divisor is the configured expiry day count
                        // instead of the elapsed days.
                        all_day = expiredNumber;
                    }
                    else
                    {
                        // Records less than a day old still count as one day.
                        all_day = Math.Max(1, (int)((checkDate - firstDate).TotalDays));
                    }
                    // Counts the distinct dates up to now, over all nets, whose table has any
                    // presence; a date shared by several nets counts once.
                    int week_count = networkResults.SelectMany(v => v.dayDatas.Where(x => x.recordDate.Date <= checkDate && x.times.Sum() > 0)).GroupBy(v => v.recordDate.Date).Count();
                    // Example: 14 seen dates over all_day 20 give an active rate of 0.7.
                    active_rate = (double)week_count / all_day;
                    last_active_rate = active_rate;
                }
                else
                {
                    // A non-Day step that runs before any Day step gets 0 here.
                    active_rate = last_active_rate;
                }
                // Age in days at which a day's weight falls to one half; a higher active rate
                // moves it earlier. Example: if d were 60, an active rate of 0.7 gives 60 - 36.75
                // = 23.25 days.
                double attenuation = -52.5 * active_rate + d;
                last_active_rate = active_rate;
                var days = networkResults.SelectMany(v => v.dayDatas.Where(x => x.recordDate.Date <= checkDate && x.times.Sum() > 0)).GroupBy(v => v.recordDate.Date).ToList();
                foreach (var networkResult in networkResults)
                {
                    foreach (var dayData in networkResult.dayDatas)
                    {
                        DateTime realDate = dayData.recordDate.Date;
                        // Whole days from the table's date to now, truncated. The early-hour slots
                        // of the table share that date.
                        dayData.duration = (int)(checkDate - realDate).TotalDays;
                        dayData.activeRate = active_rate;
                        // Logistic decay equal to 1/(1+e^(a*(duration-attenuation))). Example:
                        // with a = 0.5 and attenuation 23.25, a 10-day-old table weighs about
                        // 0.999 and a 30-day-old one about 0.033. With a positive, the weight
                        // shrinks as the table ages.
                        dayData.attenutionCount = 1 - 1 / (1 + Math.Exp(-1 * a * (dayData.duration - attenuation)));
                        // Each occupied slot is replaced by the day's weight and empty slots stay
                        // 0. The per-day array is then added slot by slot to the net's array.
                        Array.Copy(dayData.times, dayData.staticCountArray, dayData.times.Length);
                        for (var i = 0; i < dayData.staticCountArray.Length; i++)
                        {
                            if (dayData.staticCountArray[i] == 1)
                            {
                                dayData.staticCountArray[i] = dayData.attenutionCount;
                            }
                            networkResult.staticCountArray[i] += dayData.staticCountArray[i];
                        }
                        dayData.dayStaticCount = dayData.staticCountArray.Sum(v => v);
                    }
                    networkResult.staticCount = networkResult.staticCountArray.Sum(v => v);
                    // meanTime is the weighted mean of the slot hours i/2 over the first
                    // tableLength slots, so values above 24 mean early hours of the next date.
                    // Example: equal weight at slots 40 and 50 gives (20 + 25)/2 = 22.5. With
                    // staticCount 0 the division yields NaN, and every later range test on
                    // meanTime is then false.
                    for (int i = 0; i < tableLength; i++)
                    {
                        double timePoint = (double)i / 2;
                        double real_a = networkResult.staticCountArray[i];
                        double percent = real_a / networkResult.staticCount;
                        double weightTime = percent * timePoint;
                        networkResult.meanTime += weightTime;
                    }
                    LogUtil.Logger.Info(
                        string.Format("netId: {0}, allStaticCount:{1}, meanTime: {2}",
                        networkResult.netId, networkResult.staticCount, networkResult.meanTime));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("TramsformMaxNew Has An Exception: " + ex.Message);
            }

        }
        /// <summary>
        /// Adds each day table's age weight to dayAttenuationDict under its weekday and date,
        /// skipping tables with no presence. Weights of several nets on the same date add up.
        /// Nothing is reset here, so repeated calls keep adding until HandleUserModeWeekMax clears
        /// the dictionary. It reads attenutionCount, so TramsformMaxNew must run first. It has no
        /// try block, so exceptions reach the caller.
        /// </summary>
        public static void CalculateWeekAppearRate(List<NetworkResultMax> networkResults)
        {
            foreach (var networkResult in networkResults)
            {
                foreach (var dayData in networkResult.dayDatas)
                {
                    bool appearFlag = dayData.times.Sum(v => v) > 0;
                    if (appearFlag)
                    {
                        int dayOfweek = (int)dayData.recordDate.DayOfWeek;
                        if (!dayAttenuationDict.ContainsKey(dayOfweek))
                        {
                            dayAttenuationDict.Add(dayOfweek, new Dictionary<DateTime, double>());
                        }
                        if (!dayAttenuationDict[dayOfweek].ContainsKey(dayData.recordDate.Date))
                        {
                            dayAttenuationDict[dayOfweek].Add(dayData.recordDate.Date, 0);
                        }

                        dayAttenuationDict[dayOfweek][dayData.recordDate.Date] += dayData.attenutionCount;
                    }
                }
            }
        }
        /// <summary>
        /// Decides whether presence centres on the night. Each net's meanTime is weighted by its
        /// share of the total staticCount, and NightMain is returned when that average lies in the
        /// night window, DayMain otherwise. With canReverse false, or after an exception, the
        /// result stays Unkown.
        /// </summary>
        public static LifeScene JudgeLifeScene(List<NetworkResultMax> networkResults, bool canReverse = true)
        {
            LifeScene lifeScene = LifeScene.Unkown;
            try
            {
                LogUtil.Logger.Info("JudgeLifeScene Start!");
                if (canReverse)
                {
                    int c_nighttable_start = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_start;
                    int c_nighttable_end = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_end;
                    int c_daytable_start = ObjectManager.GeSmartchargeConfigInstance().c_daytable_start;
                    int c_daytable_end = ObjectManager.GeSmartchargeConfigInstance().c_daytable_end;
                    bool isReverse = false;
                    double allStaticCount = 0.0;
                    double allMeanTime = 0.0;
                    foreach (var networkResult in networkResults)
                    {
                        allStaticCount += networkResult.staticCount;
                    }
                    foreach (var networkResult in networkResults)
                    {
                        if (networkResult.staticCount != 0)
                        {
                            // Nets with staticCount 0 are skipped, which keeps their NaN meanTime
                            // out of the sum. If every net has 0, the average stays 0.
                            allMeanTime += (networkResult.staticCount / allStaticCount) * networkResult.meanTime;
                        }
                    }
                    // The night window ends after midnight, so its end gets 24 added to match the
                    // extended scale of meanTime. Example: start 20 and end 6 accept 20 to 30, so
                    // an average of 22.5 gives NightMain.
                    isReverse = allMeanTime >= c_nighttable_start && allMeanTime <= c_nighttable_end + 24 ? true : false;
                    if (isReverse)
                    {
                        lifeScene = LifeScene.NightMain;
                    }
                    else
                    {
                        lifeScene = LifeScene.DayMain;
                    }
                    LogUtil.Logger.Info(string.Format("JudgeLifeScene allMeanTime：{0}， scene:{1}", allMeanTime, lifeScene));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("JudgeLifeScene Has An Exception:" + ex.Message);
            }
            return lifeScene;
        }
        /// <summary>
        /// Tags each net as a day or night net by its meanTime, using the configured life scene.
        /// For DayMain every net gets reverse false and is a day net when meanTime lies within the
        /// day table's hours. For any other scene, Unkown included, every net gets reverse true and
        /// is a night net when meanTime lies in the extended night window. A NaN meanTime fails
        /// both range tests, so it becomes a night net in the first case and a day net in the
        /// second.
        /// </summary>
        public static void DivideDayAndNightMaxNew(List<NetworkResultMax> networkResults)
        {
            try
            {
                LogUtil.Logger.Info("DivideDayAndNight Start.");
                LifeScene lifeScene = ObjectManager.GeSmartchargeConfigInstance().lifeScene;
                int c_nighttable_start = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_start;
                int c_nighttable_end = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_end;
                int c_daytable_start = ObjectManager.GeSmartchargeConfigInstance().c_daytable_start;
                int c_daytable_end = ObjectManager.GeSmartchargeConfigInstance().c_daytable_end;
                if (lifeScene == LifeScene.DayMain)
                {
                    foreach (var networkResult in networkResults)
                    {
                        networkResult.reverse = false;
                        // The day range is compared as is, without the 24-hour shift used for the
                        // night window.
                        if (networkResult.meanTime >= c_daytable_start && networkResult.meanTime <= c_daytable_end)
                        {
                            networkResult.dayType = true;
                        }
                        else
                        {
                            networkResult.dayType = false;
                        }
                        LogUtil.Logger.Info(string.Format("DivideDayAndNight NetId {0} dayType:{1}", networkResult.netId, networkResult.dayType));
                    }
                }
                else
                {
                    foreach (var networkResult in networkResults)
                    {
                        networkResult.reverse = true;
                        if (networkResult.meanTime >= c_nighttable_start && networkResult.meanTime <= c_nighttable_end + 24)
                        {
                            networkResult.dayType = false;
                        }
                        else
                        {
                            networkResult.dayType = true;
                        }
                        LogUtil.Logger.Info(string.Format("DivideDayAndNight NetId {0} dayType:{1}", networkResult.netId, networkResult.dayType));
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DivideDayAndNight Has An Exception " + ex.Message + ".");
            }
        }
        /// <summary>
        /// Applies the tagging of the non-DayMain branch of DivideDayAndNightMaxNew regardless of
        /// the configured scene.
        /// </summary>
        public static void DivideDayAndNightMaxForNightNew(List<NetworkResultMax> networkResults)
        {
            try
            {
                LogUtil.Logger.Info("DivideDayAndNight Start.");
                int c_nighttable_start = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_start;
                int c_nighttable_end = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_end;
                foreach (var networkResult in networkResults)
                {
                    networkResult.reverse = true;
                    if (networkResult.meanTime >= c_nighttable_start && networkResult.meanTime <= c_nighttable_end + 24)
                    {
                        networkResult.dayType = false;
                    }
                    else
                    {
                        networkResult.dayType = true;
                    }
                    LogUtil.Logger.Info(string.Format("DivideDayAndNight NetId {0} dayType:{1}", networkResult.netId, networkResult.dayType));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DivideDayAndNight Has An Exception " + ex.Message + ".");
            }
        }
        /// <summary>
        /// Marks a net as a base only when it was seen on at least c_id_recgnition_count days and
        /// its ac ratio exceeds c_id_ac_threshold_rate; every other net is an outing net.
        /// </summary>
        public static void DivideBaseAndOutdoorMaxNew(List<NetworkResultMax> networkResults)
        {
            try
            {
                LogUtil.Logger.Info("DivideBaseAndOutdoor Start.");
                int c_id_recgnition_count = ObjectManager.GeSmartchargeConfigInstance().c_id_recgnition_count;
                double c_id_ac_threshold_rate = ObjectManager.GeSmartchargeConfigInstance().c_id_ac_threshold_rate;
                foreach (var networkResult in networkResults)
                {
                    // Sums the ac values of all slots and divides by recordCount, which includes
                    // slots added by FillingMaxNew. Example: an ac total of 30 over 40 records
                    // gives 0.75.
                    double acRate = (double)networkResult.dayDatas.Sum(v => v.acArray.Sum(x => x)) / networkResult.recordCount;
                    // The days counted are tables with any presence, whether real or filled.
                    bool enough = networkResult.dayDatas.Where(v => v.times.Sum(j => j) > 0).Count() >= c_id_recgnition_count;
                    // Base
                    if (enough)
                    {
                        if (acRate > c_id_ac_threshold_rate)
                            networkResult.baseType = true;
                        else
                            networkResult.baseType = false;
                    }
                    else
                    {
                        networkResult.baseType = false;
                    }
                    LogUtil.Logger.Info(string.Format("DivideBaseAndOutdoor NetId {0} acRate:{1}, baseType:{2}", networkResult.netId, acRate, networkResult.baseType));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DivideBaseAndOutdoor Has An Exception " + ex.Message + ".");
            }
        }
        /// <summary>
        /// Finds moves from the base to an outside net in two presence tables of the same day. Each
        /// pair holds the last slot of a base run and the first outside slot after it, before the
        /// base is seen again. The search starts at the first slot after the run that is empty in
        /// both tables, so an outside slot touching the base run counts only if more outside
        /// presence follows. Example: base at 10-12 and outside at 16-18 give one pair (12, 16).
        /// </summary>
        public static List<MoveIndex> FindMoveCountPoint(double[] baseArray, double[] outArray)
        {
            List<MoveIndex> indexs = new List<MoveIndex>();
            try
            {
                int base_start = -1;
                int out_start = -1;
                for (int i = 0; i < baseArray.Length; i++)
                {
                    if (baseArray[i] == 1)
                    {
                        base_start = i;
                        continue;
                    }
                    // Reached on a slot after a base run where neither table is present; the base
                    // run is resolved here at most once.
                    if (base_start != -1 && outArray[i] != 1)
                    {
                        // Scans forward until the base returns, which ends the search without a
                        // pair, or an outside slot appears. When both are present in one slot, the
                        // base wins.
                        for (int j = i; j < outArray.Length; j++)
                        {
                            if (baseArray[j] == 1)
                            {
                                break;
                            }
                            if (outArray[j] == 1)
                            {
                                out_start = j;
                                break;
                            }
                        }
                        if (base_start != -1 && out_start != -1)
                        {
                            indexs.Add(new MoveIndex { startIndex = base_start, endIndex = out_start });
                        }

                        // Clearing base_start means each base run yields at most one pair; clearing
                        // out_start keeps a later gap with no outside slot from reusing it.
                        base_start = -1;
                        out_start = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the pairs found so far are returned.
                LogUtil.Logger.Error("FindMoveCountPoint Has An Exception: " + ex.Message);
            }
            return indexs;
        }
        /// <summary>
        /// Uses the tags from the Divide methods to find a move slot and a work slot, and writes
        /// both as hours into every net's workTime and homeTime. With reverse false, day base nets
        /// are compared with night outing nets; with reverse true, night bases are compared with
        /// day outings. Each matching day adds its age weight at the slot where its last
        /// base-to-outside move began. The return value is true when any slot's summed move weight
        /// reaches c_move_threshold.
        /// </summary>
        public static bool FindWorkAndMoveDataMaxNew(List<NetworkResultMax> networkResults)
        {
            int workIndex = -1;
            int homeIndex = -1;
            bool isMove = false;

            try
            {
                bool reverse = false;
                if (networkResults.Count > 0)
                {
                    // The orientation comes from the first net only; the Divide methods set the
                    // same reverse value on every net.
                    reverse = networkResults.FirstOrDefault().reverse;
                }
                int tableLength = ObjectManager.GeSmartchargeConfigInstance().GetTableLength();
                double c_move_threshold = ObjectManager.GeSmartchargeConfigInstance().c_move_threshold;
                double c_morning_activities_decision_count = ObjectManager.GeSmartchargeConfigInstance().c_morning_activities_decision_count;
                double c_evening_activities_decision_count = ObjectManager.GeSmartchargeConfigInstance().c_evening_activities_decision_count;
                var dayNetworks = networkResults.Where(x => x.dayType == true).ToList();
                var nightNetworks = networkResults.Where(x => x.dayType == false).ToList();
                var dayBases = dayNetworks.Where(x => x.baseType == true).ToList();
                var dayOuts = dayNetworks.Where(x => x.baseType == false).ToList();
                var nightBases = nightNetworks.Where(x => x.baseType == true).ToList();
                var nightOuts = nightNetworks.Where(x => x.baseType == false).ToList();
                if (dayNetworks.Count() == 0 && nightNetworks.Count() == 0)
                {
                    LogUtil.Logger.Info(string.Format("FindWorkAndMoveDataMax reverse:{0},  No Enough DayNetwork (dayNetworkResults:{1}) Or NightNetwork  (nightNetworksResult:{2}) Data.", reverse, dayNetworks.Count(), nightNetworks.Count()));
                    // Returning here skips the code after the try block, so no net gets workTime
                    // or homeTime written.
                    return isMove;
                }

                // Move weights are rebuilt from zero on every call, so repeated runs do not add
                // onto earlier ones.
                foreach (var networkResult in dayBases)
                {
                    Array.Clear(networkResult.moveCountArray, 0, networkResult.moveCountArray.Length);
                }

                foreach (var networkResult in nightBases)
                {
                    Array.Clear(networkResult.moveCountArray, 0, networkResult.moveCountArray.Length);
                }
                if (!reverse)
                {
                    if (dayBases.Count() != 0 && nightOuts.Count() != 0)
                    {
                        foreach (var networkResult in dayBases)
                        {
                            foreach (var dayData in networkResult.dayDatas)
                            {
                                foreach (var networkResult2 in nightOuts)
                                {
                                    // Outing tables with the same date as this base table. Because
                                    // of the break below, only the first outing net that has one
                                    // is used.
                                    var dayDatas2 = networkResult2.dayDatas.Where(x => x.recordDate.Date == dayData.recordDate.Date);
                                    if (dayDatas2.Count() > 0)
                                    {
                                        // The day's isMove is set as soon as an outing net shares
                                        // the date, even when no move pair is found.
                                        dayData.isMove = true;
                                        List<MoveIndex> indexs = FindMoveCountPoint(dayData.times, dayDatas2.First().times);
                                        int index = -1;
                                        if (indexs.Count() > 0)
                                        {
                                            // Only the day's last move counts, placed at the final
                                            // base slot before it. Example: pairs (12,16) and
                                            // (36,40) put the day's weight at slot 36.
                                            index = indexs.Last().startIndex;
                                            LogUtil.Logger.Info(string.Format("MoveFlag set at {0} {1}", dayData.recordDate.Date, index / 2.0));
                                        }
                                        if (index != -1)
                                        {
                                            // The day's age weight is used, so older moves count
                                            // less toward the thresholds.
                                            networkResult.moveCountArray[index] += dayData.attenutionCount;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Move weights are summed over the base nets of this orientation and presence
                    // weights over all of its nets. AddArrays throws unless every array has
                    // tableLength entries, and the catch then keeps the indices found so far.
                    double[] allMoveCountArray = new double[tableLength];
                    double[] allStaticCountArray = new double[tableLength];
                    foreach (var item in dayBases)
                    {
                        allMoveCountArray = AddArrays(allMoveCountArray, item.moveCountArray);
                        LogUtil.Logger.Info(string.Format("FindWorkAndMoveDataMax NetId {0} MoveData at [{1}]\n", item.netId, string.Join(" , ", item.moveCountArray)));
                    }
                    foreach (var item in dayNetworks)
                    {
                        allStaticCountArray = AddArrays(allStaticCountArray, item.staticCountArray);
                    }
                    isMove = allMoveCountArray.Where(x => x >= c_move_threshold).Count() > 0;
                    LogUtil.Logger.Info(string.Format("isMove:{0}, allMoveCountArray: {1}", isMove, string.Join(",", allMoveCountArray)));
                    if (isMove)
                    {
                        // homeIndex is the first slot whose summed move weight reaches the evening
                        // count. If isMove holds but the evening count is above the move
                        // threshold, no slot may qualify and homeIndex stays -1.
                        var night_out = allMoveCountArray.Select((value, index) => new { value, index }).Where(x => x.value >= c_evening_activities_decision_count).FirstOrDefault();
                        homeIndex = night_out?.index ?? -1;
                    }
                    // workIndex is the first slot where the summed presence weight reaches the
                    // morning count, found whether or not a move was detected. It stays -1 if no
                    // slot reaches it.
                    var night_in = allStaticCountArray.Select((value, index) => new { value, index }).Where(x => x.value >= c_morning_activities_decision_count);
                    if (night_in.Count() > 0)
                    {
                        workIndex = night_in.FirstOrDefault().index;
                    }
                }
                else
                {
                    // Mirrors the branch above, with night bases against day outings and night
                    // nets for the presence sum.
                    if (nightBases.Count() != 0 && dayOuts.Count() != 0)
                    {
                        foreach (var networkResult in nightBases)
                        {
                            foreach (var dayData in networkResult.dayDatas)
                            {
                                foreach (var networkResult2 in dayOuts)
                                {
                                    var dayDatas2 = networkResult2.dayDatas.Where(x => x.recordDate.Date == dayData.recordDate.Date);
                                    if (dayDatas2.Count() > 0)
                                    {
                                        dayData.isMove = true;
                                        List<MoveIndex> indexs = FindMoveCountPoint(dayData.times, dayDatas2.First().times);
                                        int index = -1;
                                        if (indexs.Count() > 0)
                                        {
                                            index = indexs.Last().startIndex;
                                            LogUtil.Logger.Info(string.Format("MoveFlag set at {0} {1}", dayData.recordDate.Date, index / 2.0));
                                        }
                                        if (index != -1)
                                        {
                                            networkResult.moveCountArray[index] += dayData.attenutionCount;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    double[] allMoveCountArray = new double[tableLength];
                    double[] allStaticCountArray = new double[tableLength];
                    foreach (var item in nightBases)
                    {
                        allMoveCountArray = AddArrays(allMoveCountArray, item.moveCountArray);
                        LogUtil.Logger.Info(string.Format("FindWorkAndMoveDataMax NetId {0} MoveData at [{1}]\n", item.netId, string.Join(" , ", item.moveCountArray)));
                    }
                    foreach (var item in nightNetworks)
                    {
                        allStaticCountArray = AddArrays(allStaticCountArray, item.staticCountArray);
                    }
                    isMove = allMoveCountArray.Where(x => x >= c_move_threshold).Count() > 0;
                    LogUtil.Logger.Info(string.Format("isMove:{0}, allMoveCountArray: {1}", isMove, string.Join(",", allMoveCountArray)));
                    if (isMove)
                    {
                        var day_out = allMoveCountArray.Select((value, index) => new { value, index }).Where(x => x.value >= c_evening_activities_decision_count).FirstOrDefault();
                        homeIndex = day_out?.index ?? -1;
                    }

                    var day_in = allStaticCountArray.Select((value, index) => new { value, index }).Where(x => x.value >= c_morning_activities_decision_count);
                    if (day_in.Count() > 0)
                    {
                        workIndex = day_in.FirstOrDefault().index;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("NetworkHelper.FindWorkAndMoveDataMax Has An Exception." + ex.Message);
            }
            // Slots are converted to hours, and values at or past 24 wrap back by 24; -1 stays -1
            // for not found. Example: slot 53 gives 26.5, which is stored as 2.5.
            double realWorkTime = workIndex == -1 ? -1 : (workIndex / 2.0) >= 24 ? (workIndex / 2.0) - 24 : (workIndex / 2.0);
            double realHomeTime = homeIndex == -1 ? -1 : (homeIndex / 2.0) >= 24 ? (homeIndex / 2.0) - 24 : (homeIndex / 2.0);
            LogUtil.Logger.Info(string.Format("FindWorkAndMoveDataMax WorkIndex:{0}, WorkTime:{1}, HomeIndex:{2},HomeTime:{3} isMove:{4}", workIndex, realWorkTime, homeIndex, realHomeTime, isMove));
            // Every net receives the same two times, also after an exception inside the try block.
            foreach (var networkResult in networkResults)
            {
                networkResult.workTime = realWorkTime;
                networkResult.homeTime = realHomeTime;
            }
            return isMove;
        }
        /// <summary>
        /// Picks a mode for one analysis from the tags and age weights. With reverse false it
        /// returns AllFullCharge when outing nets exceed c_profile_outing_rate of the daytime peak
        /// weight, MoreFullCharge when a move was found, LessFullCharge when the daytime and night
        /// totals both exceed their thresholds, and AllClimping otherwise. With reverse true, night
        /// and day swap roles, and the day threshold is applied to the night total. Empty input or
        /// an exception gives AllFullCharge.
        /// </summary>
        public static UserMode InferTemporaryModeMax(List<NetworkResultMax> networkResults, bool isMove)
        {
            try
            {
                LogUtil.Logger.Info("InferTemporaryModeMax Start.");
                if (networkResults.Count() == 0)
                {
                    return UserMode.AllFullCharge;
                }
                int tableLength = ObjectManager.GeSmartchargeConfigInstance().GetTableLength();
                double c_night_statistic_count_threshold = ObjectManager.GeSmartchargeConfigInstance().c_night_statistic_count_threshold;
                double c_profile_outing_rate = ObjectManager.GeSmartchargeConfigInstance().c_profile_outing_rate;
                double c_day_statistic_count_threshold = ObjectManager.GeSmartchargeConfigInstance().c_day_statistic_count_threshold;
                var dayNetworkResults = networkResults.Where(x => x.dayType == true);
                var nightNetworksResult = networkResults.Where(x => x.dayType == false);
                bool reverse = networkResults.FirstOrDefault().reverse;
                if (!reverse)
                {
                    double dayBaseStaticCount = 0;
                    double dayOutStaticCount = 0;
                    double nightBaseStaticCount = 0;

                    foreach (var networkResult in dayNetworkResults)
                    {
                        // Each net's day tables are summed slot by slot and only the peak slot is
                        // kept, so a net adds its heaviest half hour rather than its total weight.
                        double[] staticCountArray = new double[tableLength];
                        foreach (var dayData in networkResult.dayDatas)
                        {
                            staticCountArray = AddArrays(staticCountArray, dayData.staticCountArray);
                        }
                        if (networkResult.baseType)
                        {
                            dayBaseStaticCount += staticCountArray.Max();
                        }
                        else
                        {
                            dayOutStaticCount += staticCountArray.Max();
                        }
                    }
                    // Outing share of the daytime peaks. Example: outing peaks of 3.2 and base
                    // peaks of 4.8 give 0.4. When both are 0, the division gives NaN, which is
                    // treated as 0.
                    double dayOutdoorRate = dayOutStaticCount / (dayBaseStaticCount + dayOutStaticCount);
                    if (double.IsNaN(dayOutdoorRate))
                    {
                        dayOutdoorRate = 0;
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax {0} 日中外出ID Max StaticCount : {1}, 日中ベースID Max StaticCount: {2}, dayOutdoorRate: {3} ", NetWorkSqlLite.currentWeek, dayOutStaticCount, dayBaseStaticCount, dayOutdoorRate));
                    if (dayOutdoorRate > c_profile_outing_rate)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryModeMax dayOutdoorRate: {0} - TemporaryMode: {1} ", dayOutdoorRate, UserMode.AllFullCharge));
                        return UserMode.AllFullCharge;
                    }
                    if (isMove)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryModeMax isMove: {0} - TemporaryMode: {1} ", isMove, UserMode.MoreFullCharge));
                        return UserMode.MoreFullCharge;
                    }
                    // Every night net adds its peak here, base and outing alike.
                    foreach (var networkResult in nightNetworksResult)
                    {
                        double[] staticCountArray = new double[tableLength];
                        foreach (var dayData in networkResult.dayDatas)
                        {
                            staticCountArray = AddArrays(staticCountArray, dayData.staticCountArray);
                        }
                        nightBaseStaticCount += staticCountArray.Max();
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax 夜间 Max StaticCount(夜間IDカウント): {0},  c_statistic_count_threshold:{1}", nightBaseStaticCount, c_night_statistic_count_threshold));
                    // LessFullCharge needs enough weight on both sides; if either falls short, the
                    // result is AllClimping.
                    if ((dayBaseStaticCount + dayOutStaticCount) > c_day_statistic_count_threshold && nightBaseStaticCount > c_night_statistic_count_threshold)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryModeMax dayNetwork Count: {0}, nightNetwork Count: {1} - TemporaryMode: {2} ",
                            dayNetworkResults.Count(), nightNetworksResult.Count(), UserMode.LessFullCharge));
                        return UserMode.LessFullCharge;
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax  - TemporaryMode: {0}", UserMode.AllClimping));
                    return UserMode.AllClimping;
                }
                else
                {
                    double nightBaseStaticCount = 0;
                    double nightOutStaticCount = 0;
                    double dayBaseStaticCount = 0;
                    foreach (var networkResult in nightNetworksResult)
                    {
                        double[] staticCountArray = new double[tableLength];
                        foreach (var dayData in networkResult.dayDatas)
                        {
                            staticCountArray = AddArrays(staticCountArray, dayData.staticCountArray);
                        }
                        if (networkResult.baseType)
                        {
                            nightBaseStaticCount += staticCountArray.Max();
                        }
                        else
                        {
                            nightOutStaticCount += staticCountArray.Max();
                        }
                    }
                    // Reached only when reverse is true; this is the same share test using night
                    // nets.
                    double nightOutdoorRate = nightOutStaticCount / (nightBaseStaticCount + nightOutStaticCount);
                    if (double.IsNaN(nightOutdoorRate))
                    {
                        nightOutdoorRate = 0;
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax {0} 夜間外出ID Max StaticCount: {1}, 夜間ベースID Max StaticCount: {2}, nightOutdoorRate: {3} ", NetWorkSqlLite.currentWeek, nightOutStaticCount, nightBaseStaticCount, nightOutdoorRate));
                    if (nightOutdoorRate > c_profile_outing_rate)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryMode nightOutdoorRate: {0} - TemporaryMode: {1} ", nightOutdoorRate, UserMode.AllFullCharge));
                        return UserMode.AllFullCharge;
                    }
                    if (isMove)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryMode isMove: {0} - TemporaryMode: {1} ", isMove, UserMode.MoreFullCharge));
                        return UserMode.MoreFullCharge;
                    }
                    foreach (var networkResult in dayNetworkResults)
                    {
                        double[] staticCountArray = new double[tableLength];
                        foreach (var dayData in networkResult.dayDatas)
                        {
                            staticCountArray = AddArrays(staticCountArray, dayData.staticCountArray);
                        }
                        dayBaseStaticCount += staticCountArray.Max();
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax 日中 Max SatticCount(日中Dカウント): {0},  c_statistic_count_threshold:{1}", dayBaseStaticCount, c_night_statistic_count_threshold));
                    // The night total is tested against the day threshold and the day total
                    // against the night threshold, keeping the positions of the normal branch.
                    if ((nightBaseStaticCount + nightOutStaticCount) > c_day_statistic_count_threshold && dayBaseStaticCount > c_night_statistic_count_threshold)
                    {
                        LogUtil.Logger.Info(string.Format("InferTemporaryModeMax nightNetwork Count: {0}, dayNetwork Count: {1} - TemporaryMode: {2} ",
                            nightNetworksResult.Count(), dayNetworkResults.Count(), UserMode.LessFullCharge));
                        return UserMode.LessFullCharge;
                    }
                    LogUtil.Logger.Info(string.Format("InferTemporaryModeMax  - TemporaryMode: {0}", UserMode.AllClimping));
                    return UserMode.AllClimping;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("NetworkHelper.InferTemporaryModeMax Has An Exception." + e.Message);
            }
            return UserMode.AllFullCharge;
        }
        /// <summary>
        /// Writes the found work and home hours into the stored active-time JSON for the week
        /// profile. The current value from GetActiveTime is deserialized, so any other fields it
        /// holds are kept. Only workTime and homeTime are replaced, and the result is saved with
        /// SetActiveTimeOfWeek. A time of -1 falls back to the start or end hour of the day table,
        /// or of the night table when the first net has reverse set.
        /// </summary>
        public static void SetWorkAndHomeTimeWeek(double workTime, double homeTime, List<NetworkResultMax> networkResults)
        {
            try
            {
                LogUtil.Logger.Info("SetWorkAndHomeTime Start.");
                bool reverse = false;
                if (networkResults.Count > 0)
                {
                    reverse = networkResults.FirstOrDefault().reverse;
                }
                int c_daytable_start = ObjectManager.GeSmartchargeConfigInstance().c_daytable_start;
                int c_daytable_end = ObjectManager.GeSmartchargeConfigInstance().c_daytable_end;
                int c_nighttable_start = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_start;
                int c_nighttable_end = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_end;
                string activeTime = SmartChargeHelper.GetActiveTime();
                ActiveTime activeTimeObj = new ActiveTime();
                if (!string.IsNullOrEmpty(activeTime))
                {
                    activeTimeObj = JsonConvert.DeserializeObject<ActiveTime>(activeTime);
                }

                if (workTime != -1)
                {
                    // Any fractional part becomes 30 minutes, and the minute is not padded.
                    // Example: 7.5 gives "7:30" and 18 gives "18:0".
                    int hour = (int)Math.Floor(workTime);
                    int minute = ((workTime % 1) > 0) ? 30 : 0;
                    activeTimeObj.workTime = string.Format("{0}:{1}", hour, minute);
                }
                else
                {
                    if (reverse)
                    {
                        activeTimeObj.workTime = string.Format("{0}:0", c_nighttable_start);
                    }
                    else
                    {
                        activeTimeObj.workTime = string.Format("{0}:0", c_daytable_start);
                    }
                }
                if (homeTime != -1)
                {
                    int hour = (int)Math.Floor(homeTime);
                    int minute = ((homeTime % 1) > 0) ? 30 : 0;
                    activeTimeObj.homeTime = string.Format("{0}:{1}", hour, minute);
                }
                else
                {
                    if (reverse)
                    {
                        activeTimeObj.homeTime = string.Format("{0}:0", c_nighttable_end);
                    }
                    else
                    {
                        activeTimeObj.homeTime = string.Format("{0}:0", c_daytable_end);
                    }
                }
                activeTime = JsonConvert.SerializeObject(activeTimeObj);
                SmartChargeHelper.SetActiveTimeOfWeek(activeTime);
                LogUtil.Logger.Info("SetWorkAndHomeTime activeTime: " + activeTime);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SetWorkAndHomeTime Has An Exception " + ex.Message);
            }
        }
        /// <summary>
        /// Performs the same update as SetWorkAndHomeTimeWeek, but saves the result with
        /// SetActiveTimeOfDay. Both start from the value returned by GetActiveTime.
        /// </summary>
        public static void SetWorkAndHomeTime(double workTime, double homeTime, List<NetworkResultMax> networkResults)
        {
            try
            {
                LogUtil.Logger.Info("SetWorkAndHomeTime Start.");
                bool reverse = false;
                if (networkResults.Count > 0)
                {
                    reverse = networkResults.FirstOrDefault().reverse;
                }
                int c_daytable_start = ObjectManager.GeSmartchargeConfigInstance().c_daytable_start;
                int c_daytable_end = ObjectManager.GeSmartchargeConfigInstance().c_daytable_end;
                int c_nighttable_start = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_start;
                int c_nighttable_end = ObjectManager.GeSmartchargeConfigInstance().c_nighttable_end;
                string activeTime = SmartChargeHelper.GetActiveTime();
                ActiveTime activeTimeObj = new ActiveTime();
                if (!string.IsNullOrEmpty(activeTime))
                {
                    activeTimeObj = JsonConvert.DeserializeObject<ActiveTime>(activeTime);
                }

                if (workTime != -1)
                {
                    int hour = (int)Math.Floor(workTime);
                    int minute = ((workTime % 1) > 0) ? 30 : 0;
                    activeTimeObj.workTime = string.Format("{0}:{1}", hour, minute);
                }
                else
                {
                    if (reverse)
                    {
                        activeTimeObj.workTime = string.Format("{0}:0", c_nighttable_start);
                    }
                    else
                    {
                        activeTimeObj.workTime = string.Format("{0}:0", c_daytable_start);
                    }
                }
                if (homeTime != -1)
                {
                    int hour = (int)Math.Floor(homeTime);
                    int minute = ((homeTime % 1) > 0) ? 30 : 0;
                    activeTimeObj.homeTime = string.Format("{0}:{1}", hour, minute);
                }
                else
                {
                    if (reverse)
                    {
                        activeTimeObj.homeTime = string.Format("{0}:0", c_nighttable_end);
                    }
                    else
                    {
                        activeTimeObj.homeTime = string.Format("{0}:0", c_daytable_end);
                    }
                }
                activeTime = JsonConvert.SerializeObject(activeTimeObj);
                SmartChargeHelper.SetActiveTimeOfDay(activeTime);
                LogUtil.Logger.Info("SetWorkAndHomeTime activeTime: " + activeTime);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("SetWorkAndHomeTime Has An Exception " + ex.Message);
            }
        }
        /// <summary>
        /// Counts consecutive 7-day windows that hold at least one entry, starting at the first
        /// entry's inferDate. It reports true once that count reaches c_week_profile_minimum. The
        /// list is assumed to start with its earliest entry, since entries before it are never
        /// counted.
        /// </summary>
        public static bool IsTemporaryModeEnoughWeeks(List<TemporaryUserMode> temporaryUserModes)
        {
            LogUtil.Logger.Info("IsTemporaryModeEnoughWeeks Start.");
            bool enough = false;
            try
            {
                int number = ObjectManager.GeSmartchargeConfigInstance().c_week_profile_minimum;
                if (temporaryUserModes.Count() == 0)
                {
                    LogUtil.Logger.Info("IsTemporaryModeEnoughWeeks Hasn't Enough Data");
                    return enough;
                }
                var list = temporaryUserModes;
                DateTime firstDay = temporaryUserModes.First().inferDate.Date;
                int index = 0;
                // The loop ends at the first window without entries, so a week-long gap stops the
                // count; it also ends once the count passes the minimum. Example: entries on days
                // 0, 3, 9 and 20 after the first fill windows 0-6, 7-13 and 14-20, window 21-27 is
                // empty, and the count is 3.
                while (index <= number && list.Count() > 0)
                {
                    DateTime secondDay = firstDay.AddDays(7);
                    list = temporaryUserModes.Where(v => (v.inferDate.Date >= firstDay && v.inferDate.Date < secondDay)).ToList();
                    if (list.Count() > 0)
                    {
                        index++;
                    }
                    firstDay = secondDay;
                }
                if (index < number)
                {
                    LogUtil.Logger.Info(string.Format("IsTemporaryModeEnoughWeeks Isn't Match c_week_profile_minimum = {0}", number));
                    return enough;
                }
                enough = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("NetworkHelper.IsTemporaryModeEnoughWeeks Has An Exception." + ex.Message);
            }
            LogUtil.Logger.Info("IsTemporaryModeEnoughWeeks End.");
            return enough;
        }
        /// <summary>
        /// True when the entries cover at least c_days_profile_minimum distinct recodeDate dates;
        /// several entries on one date count once. An exception leaves the result false.
        /// </summary>
        public static bool IsTemporaryModeEnoughDays(List<TemporaryUserMode> temporaryUserModes)
        {
            LogUtil.Logger.Info("IsTemporaryModeEnoughDays Start.");
            bool enough = false;
            try
            {
                int day_minimum = ObjectManager.GeSmartchargeConfigInstance().c_days_profile_minimum;
                int temporary_days = temporaryUserModes.GroupBy(v => v.recodeDate.Date).Count();
                if (temporary_days >= day_minimum)
                {
                    enough = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("NetworkHelper.IsTemporaryModeEnoughDays Has An Exception." + ex.Message);
            }
            LogUtil.Logger.Info("IsTemporaryModeEnoughDays End.");
            return enough;
        }
        /// <summary>
        /// Turns the per-day modes into one mode per weekday. Each entry writes its mode into its
        /// weekday slot, later entries overwriting earlier ones, and weekdays without an entry keep
        /// the enum's default value. Weekdays whose summed weight in dayAttenuationDict is below
        /// c_appearance_filter become AllClimping unless Unkown. Then any AllFullCharge spreads to
        /// every weekday that is neither AllClimping nor Unkown; failing that, MoreFullCharge
        /// spreads the same way. The dictionary is cleared on every path.
        /// </summary>
        public static List<UserMode> HandleUserModeWeekMax(List<TemporaryUserModeOfWeek> temporaryUserModesOfWeek)
        {
            UserMode allMode = UserMode.AllFullCharge;
            UserMode[] weekModes = new UserMode[7]; // [sun ,mon, tue, wed, thu, fri, sat]
            try
            {
                int c_week_profile_minimum = ObjectManager.GeSmartchargeConfigInstance().c_week_profile_minimum;
                double c_appearance_filter = ObjectManager.GeSmartchargeConfigInstance().c_appearance_filter;
                LogUtil.Logger.Info("InferUserMode Start.");
                if (temporaryUserModesOfWeek.Count() == 0)
                {
                    LogUtil.Logger.Info("InferUserMode Hasn't Enough Data");
                    // With no entries, every weekday is AllFullCharge and that mode is also
                    // applied directly; the finally block still clears the dictionary.
                    weekModes = new UserMode[]{ UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge,
                                UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge};
                    UserModeHelper.SetUserMode(allMode);
                    return weekModes.ToList();
                }

                foreach (var model in temporaryUserModesOfWeek)
                {
                    int dayOfWeek = (int)model.inferDate.DayOfWeek;
                    weekModes[dayOfWeek] = model.userMode;
                }
                for (int i = 0; i < 7; i++)
                {
                    double attenuation = 0;
                    // Sums over all dates of this weekday, so each recorded date adds its weights.
                    // Example: two Mondays weighing 0.3 and 0.4 give 0.7, which is below a filter
                    // of 1.0 and turns Monday into AllClimping.
                    if (dayAttenuationDict.ContainsKey(i))
                    {
                        foreach (var dayAttenuation in dayAttenuationDict[i])
                        {
                            attenuation += dayAttenuation.Value;
                        }

                    }
                    if (attenuation < c_appearance_filter && weekModes[i] != UserMode.Unkown)
                    {
                        weekModes[i] = UserMode.AllClimping;
                    }
                    LogUtil.Logger.Info(string.Format("曜日{0}出现 StaticCount:{1}", i, attenuation));
                }
                int count_all_full = weekModes.Where(x => x == UserMode.AllFullCharge).Count();
                int count_more_full = weekModes.Where(x => x == UserMode.MoreFullCharge).Count();
                // AllFullCharge takes precedence over MoreFullCharge. LessFullCharge days stay as
                // they are only when neither of those appears.
                if (count_all_full > 0)
                {
                    for (int i = 0; i < weekModes.Length; i++)
                    {
                        if (weekModes[i] != UserMode.AllClimping && weekModes[i] != UserMode.Unkown)
                        {
                            weekModes[i] = UserMode.AllFullCharge;
                        }
                    }
                }
                else if (count_more_full > 0)
                {
                    for (int i = 0; i < weekModes.Length; i++)
                    {
                        if (weekModes[i] != UserMode.AllClimping && weekModes[i] != UserMode.Unkown)
                        {
                            weekModes[i] = UserMode.MoreFullCharge;
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("InferUserMode Has An Exception " + ex.Message);
            }
            finally
            {
                dayAttenuationDict.Clear();
            }
            return weekModes.ToList();
        }
        /// <summary>
        /// Applies the mode of the last entry in list order to all seven weekdays. With no entries,
        /// all seven are AllFullCharge.
        /// </summary>
        public static List<UserMode> HandleUserModeMax(List<TemporaryUserMode> temporaryUserModes)
        {
            UserMode[] weekModes = new UserMode[] { UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge,
                                                    UserMode.AllFullCharge, UserMode.AllFullCharge, UserMode.AllFullCharge};
            try
            {
                LogUtil.Logger.Info("InferUserMode Start.");
                if (temporaryUserModes.Count() == 0)
                {
                    LogUtil.Logger.Info("InferUserMode Hasn't Enough Data");
                    return weekModes.ToList();
                }
                var laseDayMode = temporaryUserModes.Last().userMode;
                for (int i = 0; i < 7; i++)
                {
                    weekModes[i] = laseDayMode;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("InferUserMode Has An Exception " + ex.Message);
            }
            return weekModes.ToList();
        }
        /// <summary>
        /// Chooses the mode to apply from the weekday modes and a low-usage test, then stores the
        /// weekday list. lowUsage is written to the registry before any mode is chosen. Without
        /// enough data the mode is AllFullCharge. Otherwise the strongest mode present wins, in the
        /// order AllFullCharge, MoreFullCharge, LessFullCharge, and lowUsage replaces it with
        /// AllClimping set through SetUserModeTimer. The list serialized at the start is saved with
        /// SetUserModeWeeks on every path that does not throw.
        /// </summary>
        public static void InferUserModleMax(List<UserMode> modes, bool enough)
        {
            try
            {
                LogUtil.Logger.Info("InferUserModeMax Start.");
                double c_active_rate_factor = ObjectManager.GeSmartchargeConfigInstance().c_active_rate_factor;
                UserMode userMode = UserMode.AllFullCharge;
                string weeksData = JsonConvert.SerializeObject(modes, Formatting.Indented);
                double c_morining_profile_active_rate_min = ObjectManager.GeSmartchargeConfigInstance().c_morining_profile_active_rate_min;
                double c_morining_profile_modern_rate_min = ObjectManager.GeSmartchargeConfigInstance().c_morining_profile_modern_rate_min;
                // all_day and last_active_rate come from the last Day step of TramsformMaxNew, so
                // this reads values left by that earlier run.
                double usage = SmartStandbyHelper.GetSmartStandbyModsRate(all_day);
                // An Unkown weekday matters only when no weekday holds one of the three charge
                // modes. It then decides whether AllClimping is set directly or through the timer.
                bool invalidDataExist = modes.Where(x => x == UserMode.Unkown).Count() > 0;
                double activeRate = last_active_rate * c_active_rate_factor;
                double modsRate = c_active_rate_factor * usage;
                // Both scaled rates must fall short; either one at or above its minimum keeps
                // usage from counting as low. Example: with factor 1, an active rate of 0.2
                // against a minimum of 0.3 and a standby rate of 0.5 against 0.4 give lowUsage
                // false.
                bool lowUsage = activeRate < c_morining_profile_active_rate_min && modsRate < c_morining_profile_modern_rate_min;
                LogUtil.Logger.Info(string.Format("InferUserModeMax last_active_rate:{0}, activeRate:{1}, modsRate:{2}, lowUsage:{3}", last_active_rate, activeRate, modsRate, lowUsage));
                RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "lowUsage", lowUsage, RegistryValueKind.DWord);
                if (!enough)
                {
                    userMode = UserMode.AllFullCharge;
                    UserModeHelper.SetUserMode(userMode);
                }
                else
                {
                    int allFullCount = modes.Where(x => x == UserMode.AllFullCharge).Count();
                    int moreFullCount = modes.Where(x => x == UserMode.MoreFullCharge).Count();
                    int lessFullCount = modes.Where(x => x == UserMode.LessFullCharge).Count();

                    if (allFullCount > 0)
                    {
                        if (lowUsage)
                        {
                            userMode = UserMode.AllClimping;
                            UserModeHelper.SetUserModeTimer(userMode, 3);
                        }
                        else
                        {
                            userMode = UserMode.AllFullCharge;
                            UserModeHelper.SetUserMode(userMode);
                        }
                    }
                    else if (moreFullCount > 0)
                    {
                        if (lowUsage)
                        {
                            userMode = UserMode.AllClimping;
                            UserModeHelper.SetUserModeTimer(userMode, 3);
                        }
                        else
                        {
                            userMode = UserMode.MoreFullCharge;
                            UserModeHelper.SetUserMode(userMode);
                        }
                    }
                    else if (lessFullCount > 0)
                    {
                        if (lowUsage)
                        {
                            userMode = UserMode.AllClimping;
                            UserModeHelper.SetUserModeTimer(userMode, 3);
                        }
                        else
                        {
                            userMode = UserMode.LessFullCharge;
                            UserModeHelper.SetUserModeTimer(userMode, 2);
                        }
                    }
                    else
                    {
                        // Reached when no weekday holds AllFullCharge, MoreFullCharge or
                        // LessFullCharge. With no Unkown weekday, AllClimping is set directly;
                        // otherwise it goes through the timer with 3 or 1, depending on lowUsage.
                        if (!invalidDataExist)
                        {
                            LogUtil.Logger.Info("InferUserModeMax invalidDataExist false.");
                            userMode = UserMode.AllClimping;
                            UserModeHelper.SetUserMode(userMode);
                        }
                        else
                        {
                            LogUtil.Logger.Info("InferUserModeMax invalidDataExist true.");
                            if (lowUsage)
                            {
                                userMode = UserMode.AllClimping;
                                UserModeHelper.SetUserModeTimer(userMode, 3);
                            }
                            else
                            {
                                userMode = UserMode.AllClimping;
                                UserModeHelper.SetUserModeTimer(userMode, 1);
                            }
                        }
                    }
                }
                // Saved even when enough is false. It holds the weekday list passed in, not the
                // chosen mode.
                UserModeHelper.SetUserModeWeeks(weeksData);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("InferUserModeMax Has An Exception " + ex.Message);
            }
            finally
            {
                LogUtil.Logger.Info("InferUserModeMax End.");
            }
        }
        /// <summary>
        /// 两个数组逐项相加
        /// </summary>
        private static double[] AddArrays(double[] array1, double[] array2)
        {
            // The inputs are left unchanged and a new array is returned, so callers reassign their
            // running total. A length mismatch throws, and both callers catch it inside their try
            // blocks.
            if (array1.Length != array2.Length)
                throw new ArgumentException("Arrays must be of the same length.");

            double[] result = new double[array1.Length];
            for (int i = 0; i < array1.Length; i++)
            {
                result[i] = array1[i] + array2[i];
            }
            return result;
        }
    }
}
