/*
 * Produces the ad_energy2 data item: ranks 20 to 39 of the non-Constant factors from AIPredict,
 * ordered by predicted energy rate from highest to lowest. Each rate is shown as a percentage
 * rounded to six decimals under a converted variable name. session_id is always added. Initialize
 * and Finialize wrap the base calls and log any exception instead of rethrowing it.
 */
using DataCollection.Helper;
using Logging;
using PowerPredictLib.Helper;
using PowerPredictLib.Train;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataCollection.DataItems.Ad_energy2
{
    public class AdEnergy2Data : DataBase
    {
        public static AdEnergy2Data Instance { get; } = new AdEnergy2Data();
        public string key = "ad_energy2";
        public AdEnergy2Data()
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
        public object GetAdEnergy2()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                var list = AIPredict.Instance.GetAdviceResults();
                if(list != null && list.Count > 0)
                {
                    // Skip(19) lines up with the Take(19) in AdEnergy1Data, so the two items
                    // neither overlap nor leave a gap. With 25 non-Constant factors, for example,
                    // this yields ranks 20 to 25.
                    var advices = list.Where(v => v.factor != "Constant").OrderByDescending(v => v.predict_energy_rate).Skip(19).Take(20);
                    foreach (var node in advices.ToList())
                    {
                        string name = PowerPredictLib.Helper.SpecailAppNameConverter.Instance.ConvertToValidVariableName(node.factor);
                        // A duplicate converted name throws here, and the catch keeps only the
                        // entries added before it.
                        values.Add(name, Math.Round((node.predict_energy_rate * 100), 6));
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"GetAdEnergy2 has exception: {e.Message}");
            }
            finally
            {
                // This is added in finally, so the item carries the session id even after a
                // failure.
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
