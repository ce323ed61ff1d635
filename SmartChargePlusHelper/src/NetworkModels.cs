/*
 * Defines the network analysis data shapes: the half-hour NetworkData table row stored through
 * sqlite-net, per-day and per-network aggregates whose slot arrays are sized from the config, and
 * small records for user modes, active times and dialog timers.
 */
using SQLite;
using System;
using System.Collections.Generic;
using SmartChargePlus.Helper;

namespace SmartChargePlus.NetworkAnalyze
{
    public enum LifeScene
    {
        /// <summary>
        /// Unkown is value 0, so it is the default of a new LifeScene field.
        /// </summary>
        Unkown,
        DayMain,
        NightMain
    }

    /// <summary>
    /// The values 005's items read as stepType under NPSpeed\ActiveTime.
    /// </summary>
    public enum StepType
    {
        /// <summary>
        /// The values start at 1, so default(StepType), which is 0, names neither member.
        /// </summary>
        Day = 1,
        Week = 2
    }

    /// <summary>
    /// One half-hour record: the network seen, on mains power (1) or not, in a meeting (1) or not.
    /// </summary>
    public class NetworkData
    {
        /// <summary>
        /// sqlite-net assigns id when the row is inserted, so new rows leave it at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int netId { get; set; }
        public DateTime recordDate { get; set; }
        public int hour { get; set; }
        /// <summary>
        /// Together with hour, half picks one of the day's 48 half-hour slots: 0 for minutes 0 to
        /// 29, 1 for 30 to 59.
        /// </summary>
        public int half { get; set; }
        public int ac { get; set; }
        public int meeting { get; set; }
    }

    public class DayDataMax
    {
        public DateTime recordDate;
        /// <summary>
        /// Each array gets GetTableLength() slots; for example, day_night_divider 6 gives 2*(24+6)
        /// = 60. The first construction loads SmartchargeConfig.json, so a missing file throws
        /// here.
        /// </summary>
        public double[] times = new double[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public int[] acArray = new int[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public int[] meetArray = new int[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public double[] staticCountArray = new double[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public int duration;
        public double activeRate;
        public double attenutionCount;
        public double dayStaticCount;
        public bool isMove;
    }

    public class NetworkResultMax
    {
        public int netId;
        public List<DayDataMax> dayDatas = new List<DayDataMax>();
        public int recordCount;
        /// <summary>
        /// Uses the same slot count as DayDataMax, so per-slot sums line up index by index.
        /// </summary>
        public double[] staticCountArray = new double[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public double[] moveCountArray = new double[ObjectManager.GeSmartchargeConfigInstance().GetTableLength()];
        public double staticCount;
        public double meanTime;
        public bool reverse;
        public bool dayType;
        public bool baseType;
        public double workTime;
        public double homeTime;
    }

    public class MoveIndex
    {
        public int startIndex;
        public int endIndex;
    }

    public class TemporaryUserMode
    {
        public DateTime inferDate;
        public DateTime recodeDate;
        public UserMode userMode;
    }

    public class TemporaryUserModeOfWeek
    {
        public DateTime inferDate;
        public UserMode userMode;
    }

    public class ActiveTime
    {
        public string workTime;
        public string homeTime;
    }

    public class UserModeTimer
    {
        public DateTime timer;
        public int dialogType;
    }
}
