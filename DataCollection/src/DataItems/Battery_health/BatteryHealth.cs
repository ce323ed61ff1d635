/*
 * Exposes two battery readings from HardwareInfo as strings, each through a singleton whose
 * private constructor leaves Instance as its only object. Each property read queries HardwareInfo
 * anew and converts the result with ToString. If the query throws, the error is logged and an
 * empty string is returned instead.
 */
using DataCollection;
using Logging;
using System;
using CALTETIXDataCollectionLib.SKU;

namespace DataCollection.DataItems.Battery_health
{
    public class BatteryCycleCountData : DataBase
    {
        public static BatteryCycleCountData Instance { get; } = new BatteryCycleCountData();

        private BatteryCycleCountData()
        {

        }
        /// <summary>
        /// An empty string marks a failed read, so a caller can tell it apart from a real count of
        /// 0.
        /// </summary>
        public string BatteryCycleCount
        {
            get
            {
                try
                {
                    var count = HardwareInfo.GetBatteryCycleCount();
                    return count.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "BatteryCycleCount Getter has exception: " + ex.Message);
                }
                return string.Empty;
            }
        }
    }

    public class BatteryFullChargedCapacityData : DataBase
    {
        public static BatteryFullChargedCapacityData Instance { get; } = new BatteryFullChargedCapacityData();

        private BatteryFullChargedCapacityData()
        {

        }
        public string BatteryFullchargedCapacity
        {
            get
            {
                try
                {
                    var full_chargedcapacity = HardwareInfo.GetBatteryFullChargeCapacity();
                    return full_chargedcapacity.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "BatteryFullchargedCapacity Getter has exception: " + ex.Message);
                }
                return string.Empty;
            }
        }
    }
}
