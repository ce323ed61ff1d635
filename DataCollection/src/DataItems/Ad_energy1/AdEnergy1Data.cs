/*
 * Produces the ad_energy1 data item. It takes the Constant factor plus the 19 other factors with
 * the highest predicted energy rate from AIPredict. Each rate is shown as a percentage rounded to
 * six decimals, keyed by a converted variable name, and the item is tagged with the session id.
 * Initialize and Finialize wrap the base calls and only log failures, so callers never see those
 * exceptions.
 */
using DataCollection.Helper;
using Microsoft.Win32;
using Logging;
using PowerPredictLib.Train;
using PowerPredictLib.Helper;
using PowerPredictLib.Processes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataCollection.DataItems.Ad_energy1
{
    public class AdEnergy1Data : DataBase
    {
        public static AdEnergy1Data Instance { get; } = new AdEnergy1Data();
        public string key = "ad_energy1";
        public AdEnergy1Data()
        { 
        }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, $"Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Initialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, $"Initialize end");
        }

        public override void Finialize()
        {

            Logger.Log(Logger.LogSeverity.Info, $"Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Finialize has exception: {e.Message}");
            }
            Logger.Log(Logger.LogSeverity.Info, $"Finialize end");
        }

        public object GetAdEnergy1()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                var list = AIPredict.Instance.GetAdviceResults();
                if(list != null && list.Count > 0)
                {
                    // If no Constant entry exists, this yields null and the next Add throws. The
                    // catch then leaves only session_id in the result.
                    var noSleepNode = list.Where(v => v.factor == "Constant").FirstOrDefault();
                    // After sorting in descending order, this takes ranks 1 to 19; AdEnergy2Data
                    // continues from rank 20.
                    var advices = list.Where(v => v.factor != "Constant").OrderByDescending(v => v.predict_energy_rate).Take(19).ToList();
                    
                    // Rates are scaled to percent and rounded, e.g. 0.1234567891 becomes
                    // 12.345679.
                    values.Add(noSleepNode.factor, Math.Round((noSleepNode.predict_energy_rate * 100),6));
                    foreach (var node in advices)
                    {
                        // If two factors convert to the same name, Add throws, and the entries
                        // added before that stay in the result.
                        string name = PowerPredictLib.Helper.SpecailAppNameConverter.Instance.ConvertToValidVariableName(node.factor);
                        values.Add(name, Math.Round((node.predict_energy_rate * 100),6));
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetAdEnergy1 has exception: {e.Message}");
            }
            finally
            {
                // This sits in finally so that session_id is present even when collecting the
                // advice fails.
                values.Add("session_id", SessionIdHelper.sessionId);
            }
            

            return new
            {
                data_type = key,
                datas = values
            };
        }
    }
}
