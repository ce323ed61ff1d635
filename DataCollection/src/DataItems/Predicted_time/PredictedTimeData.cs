/*
 * Singleton data items that report battery and power-prediction figures as properties. The two
 * advice items query AIPredict on every read and scale its values by 100, rounded to six decimals.
 * ChargePercentData and EnergyConsumptionData share state: ChargePercentData records a battery
 * percentage at Initialize or RefreshData, and each read of ChargePercentEnd sends the drop since
 * that reading to EnergyConsumptionData and then starts a new interval from the current level.
 * EnergyConsumptionData turns that drop into capacity and divides it by StateTimeData's
 * StateDuration, scaled by 3600, for an average. ConstantKData reads a per-product coefficient
 * from the local-machine registry once at Initialize. Most methods log and swallow their
 * exceptions, so failures show up as zero or empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.Remoting.Contexts;

using PowerPredictLib;
using PowerPredictLib.Train;
using PowerPredictLib.Utils;
using PowerPredictLib.Processes;

using CALTETIXDataCollectionLib.Utils;
using Vantage_IPC;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static Logging.Logger;

namespace DataCollection.DataItems.Predicted_time
{
    /// <summary>
    /// Class of AdviceInferTimeData
    /// </summary>
    public class AdviceInferTimeData : DataBase
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps callers from creating others.
        /// </summary>
        public static AdviceInferTimeData Instance { get; } = new AdviceInferTimeData();


        private AdviceInferTimeData() : base() { }

        /// <summary>
        /// Runs base setup between begin and end log entries; an exception is logged and not
        /// rethrown, so callers never see a failed initialization.
        /// </summary>
        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }
        public override void Finialize()
        {
            Log(LogSeverity.Information, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Finialize end");
        }
        /// <summary>
        /// Use double object to store Advice Infer Time(Second)
        /// </summary>
        public double AdviceInferTime
        {
            // Not cached: AIPredict is queried on every read, and there is no try/catch, so an
            // exception from AIPredict reaches the caller. Example: a prediction of 0.0123456789
            // becomes 1.23456789, which rounds to 1.234568.
            get
            {
                return Math.Round(AIPredict.Instance.GetPredictAdviceTime() * 100, 6);
            }
        }
    }

    /// <summary>
    /// Class of AdviceTotalEnergyData
    /// </summary>
    public class AdviceTotalEnergyData : DataBase
    {
        /// <summary>
        /// Unlike the other items here, the constructor below is public, so instances other than
        /// this one can be created.
        /// </summary>
        public static AdviceTotalEnergyData Instance { get; } = new AdviceTotalEnergyData();

        public AdviceTotalEnergyData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }
        public override void Finialize()
        {
            Log(LogSeverity.Information, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Finialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Finialize end");
        }
        /// <summary>
        /// Use double object to store Advice Total Energy(Joule)
        /// </summary>
        public double AdviceTotalEnergy
        {
            get
            {
                // Stays 0 when AIPredict returns null, has no non-Constant result, or throws.
                double ret = 0;
                try
                {
                    List<PredictResult> prs = AIPredict.Instance.GetAdviceResults();
                    if (prs != null)
                    {
                        // Uses the first result whose factor is not "Constant", in list order;
                        // later non-Constant entries are ignored.
                        PredictResult pr = prs.Where(v => v.factor != "Constant").FirstOrDefault();
                        if (pr != null)
                        {
                            ret = pr.predict_all;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(LogSeverity.Error, "AdviceTotalEnergy has exception: " + ex.Message);
                }
                // Scaled and rounded like AdviceInferTime. Example: predict_all 3.5 gives 350; the
                // fallback 0 gives 0.
                return Math.Round(ret * 100, 6);
            }
        }
    }

    /// <summary>
    /// Entry of ChargePercentData
    /// </summary>
    public class ChargePercentData : DataBase
    {
        public static ChargePercentData Instance { get; } = new ChargePercentData();

        /// <summary>
        /// Battery percentage at the start of the current interval, rounded to four decimals; set
        /// by Initialize and RefreshData and moved forward by every ChargePercentEnd read.
        /// </summary>
        private float _charge_percent_start = 0;
        /// <summary>
        /// Last percentage read by ChargePercentEnd; it becomes the next interval's start.
        /// </summary>
        private float _charge_percent_end = 0;

        private ChargePercentData() : base() { }

        /// <summary>
        /// Get ChargePercentStart when WS GUI initialize begin
        /// </summary>
        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();

                // Records the starting level so that the first ChargePercentEnd read measures the
                // drop from initialization onward.
                float chargePercentStart = CALTETIXDataCollectionLib.PredictedTime.GetBatteryLifePercent();
                _charge_percent_start = (float)Math.Round(chargePercentStart, 4);

                Log(LogSeverity.Information, string.Format("Initialize _charge_percent_start:{0}", _charge_percent_start));
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }
        /// <summary>
        /// Refresh ChargePercentStart
        /// </summary>
        public override void RefreshData()
        {
            Log(LogSeverity.Information, "RefreshData begin");
            try
            {
                base.RefreshData();
                // Resets the interval start to the current level, discarding any drop not yet
                // collected through ChargePercentEnd.
                float chargePercentStart = CALTETIXDataCollectionLib.PredictedTime.GetBatteryLifePercent();
                _charge_percent_start = (float)Math.Round(chargePercentStart, 4);
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "RefreshData has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "RefreshData end");
        }

        public string ChargePercentStart
        {
            get
            {
                try                
                {
                    // Returns the stored start without reading the battery again.
                    return _charge_percent_start.ToString();
                }
                catch (Exception ex)
                {
                    Log(LogSeverity.Error, "ChargePercentStart Getter has exception: " + ex.Message);
                }
                return string.Empty;
            }
        }

        public string ChargePercentEnd
        {
            // The getter has side effects: each read closes the current interval, updates
            // EnergyConsumptionData and opens a new one.
            get
            {
                try
                {
                    float chargePercentEnd = CALTETIXDataCollectionLib.PredictedTime.GetBatteryLifePercent();
                    _charge_percent_end = (float)Math.Round(chargePercentEnd, 4);
                    Log(LogSeverity.Information, string.Format("_charge_percent_end:{0}", _charge_percent_end));
                    // Example: start 80.5 and end 78.25 give 2.25 consumed. When the battery has
                    // charged, the result is negative, and UpdateTotalConsumedCapacity clamps it
                    // to 0.
                    float chargePercentConsumed = (float)Math.Round(_charge_percent_start - _charge_percent_end, 4);
                    EnergyConsumptionData.Instance.UpdateTotalConsumedCapacity(chargePercentConsumed);
                    // Advancing the start after the consumption is computed makes the next read
                    // measure only the drop since this one. If anything above throws, the start is
                    // not advanced.
                    _charge_percent_start = _charge_percent_end;
                    return _charge_percent_end.ToString();
                }
                catch (Exception ex)
                {
                    Log(LogSeverity.Error, "ChargePercentEnd Getter has exception: " + ex.Message);
                }
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Get ConstantK from Softwaer\CALTETIX\NPSpeed\PowerSavingMode\Coeffient
    /// </summary>
    public class ConstantKData : DataBase
    {
        public static ConstantKData Instance { get; } = new ConstantKData();

        /// <summary>
        /// Coefficient text read once at Initialize; empty if the lookup fails or finds nothing.
        /// </summary>
        string _constant_k = string.Empty;


        private ConstantKData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
                _constant_k = GetConstantK();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }

        /// <summary>
        /// Returns the cached value; the registry is not read again after Initialize.
        /// </summary>
        public string ConstantK
        {
            get
            {
                return _constant_k;
            }
        }

        private string GetConstantK()
        {
            Log(LogSeverity.Information, "GetConstantK begin");
            string constantK = string.Empty;
            try
            {
                // The product name selects which value to read under the Coefficient subkey below.
                string productName = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\\CALTETIX\\MachineInfo", "ProductName")?.ToString();
                // Without the Coefficient entry under PowerSavingMode, constantK stays empty.
                if (RegistryUtils.IsRegKeyExisting(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode", "Coefficient"))
                {
                    // Reads the value whose name equals the product name, so each product can have
                    // its own coefficient.
                    constantK = RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, "SOFTWARE\\CALTETIX\\NPSpeed\\PowerSavingMode\\Coefficient", productName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "GetConstantK has exception: " + ex.Message);
            }

            Log(LogSeverity.Information, "GetConstantK end, constantK:" + constantK);

            return constantK;
        }
    }

    /// <summary>
    /// Entry of EnergyConsumptionData.
    /// Provide EnergyConsumption Total(EnergyConsumptionTotal) and EnergyConsumption Average(EnergyConsumptionAverage)
    /// </summary>
    public class EnergyConsumptionData : DataBase
    {
        public static EnergyConsumptionData Instance { get; } = new EnergyConsumptionData();

        /// <summary>
        /// Both remaining-capacity fields are set to the same reading at Initialize.
        /// </summary>
        private float _previous_remaining_capacity = 0;
        private float _current_remaining_capacity = 0;

        /// <summary>
        /// Consumed capacity in the battery's capacity units; replaced, not added to, on each
        /// UpdateTotalConsumedCapacity call.
        /// </summary>
        private float _total_consumed_capacity = 0;


        private EnergyConsumptionData() : base() { }

        /// <summary>
        /// Get the remaining capacity when WS GUI initialize begin
        /// </summary>
        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
                _current_remaining_capacity = GetRemaingCapacity();
                _previous_remaining_capacity = _current_remaining_capacity;
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }

        /// <summary>
        /// Returns 0 if either hardware query throws.
        /// </summary>
        public float GetRemaingCapacity()
        {
            Log(LogSeverity.Information, "GetRemaingCapacity begin");
            float remainingcapacity = 0;
            try
            {
                int remaingChargePersent = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetBatteryEstimatedChargeRemaining();
                int fullChargeCapacity = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetBatteryFullChargeCapacity();
                // The product is computed in integer arithmetic before it is stored as a float, so
                // any fraction is dropped. Example: 57% of 50000 gives 2850000 / 100 = 28500.
                remainingcapacity = remaingChargePersent * fullChargeCapacity / 100;
                Log(LogSeverity.Information, string.Format("GetRemaingCapacity,remaingChargePersent:{0},fullChargeCapacity:{1},remainingcapacity:{2}", remaingChargePersent, fullChargeCapacity, remainingcapacity));
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "GetRemaingCapacity has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, string.Format("GetRemaingCapacity end, remainingcapacity: {0}", remainingcapacity));
            return remainingcapacity;
        }
        public string EnergyConsumptionTotal
        {
            get
            {
                try
                {
                    // Up to four decimals with no trailing zeros. Example: 1250 gives "1250" and
                    // 12.34567 gives "12.3457".
                    return _total_consumed_capacity.ToString("0.####");
                }
                catch (Exception ex)
                {
                    Log(LogSeverity.Error, "EnergyConsumptionTotal Getter has exception: " + ex.Message);
                }
                return string.Empty;
            }
        }
        public string EnergyConsumptionAverage
        {
            get
            {
                return GetEnergyConsumptionAverageImpl();
            }
        }


        /// <summary>
        /// Update the total consumption based on the consumed battery percentage.
        /// </summary>
        /// <param name="consumedPercent"></param>
        public void UpdateTotalConsumedCapacity(float consumedPercent)
        {
            Log(LogSeverity.Information, string.Format("UpdateTotalConsumedCapacity begin, consumedPercent:{0}", consumedPercent));
            try
            {
                // A negative drop means the battery charged; clamping it keeps the total from
                // going negative.
                if (consumedPercent < 0)
                {
                    consumedPercent = 0;
                }
                int fullChargeCapacity = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetBatteryFullChargeCapacity();
                // Float arithmetic, so fractions are kept. Example: 2.25 / 100 * 50000 = 1125. The
                // result replaces the previous total.
                _total_consumed_capacity = consumedPercent / 100 * fullChargeCapacity;

                Log(LogSeverity.Information, string.Format("UpdateTotalConsumedCapacity, _total_consumed_capacity:{0}", _total_consumed_capacity));
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "UpdateTotalConsumedCapacity has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "UpdateTotalConsumedCapacity end");
        }

        private string GetEnergyConsumptionAverageImpl()
        {
            Log(LogSeverity.Information, "GetEnergyConsumptionAverageImpl begin");
            string energyConsumptionAverage = string.Empty;
            try
            {
                // StateDuration is a string; a value that is not a whole number makes Parse throw,
                // and the catch leaves the result empty.
                int stateDuration = Int32.Parse(DataCollection.DataItems.Usage_situation_1.StateTimeData.Instance.StateDuration);
                // A zero duration leaves the result empty instead of dividing by zero.
                if(stateDuration != 0)
                {
                    // Example: a total of 1125 over a duration of 1800 gives 1125 / 1800 * 3600 =
                    // 2250.
                    energyConsumptionAverage = (_total_consumed_capacity / stateDuration * 3600).ToString("0.####");
                }
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "GetEnergyConsumptionAverageImpl has exception: " + ex.Message);
            }

            Log(LogSeverity.Information, "GetEnergyConsumptionAverageImpl end, energyConsumptionAverage: " + energyConsumptionAverage);

            return energyConsumptionAverage;
        }
    }

} // end of namespace
