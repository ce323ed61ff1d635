using DataCollection.DataItems.State_battery_app;
using DataCollection.DataItems.State_other1;
using DataCollection.DataItems.State_overall;
using DataCollection.Rpc;
using Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using PowerPredictLib.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Logging.Logger;

namespace DataCollection
{
    /// <summary>
    /// The add-in's entry, which the service calls: starts the RPC server and the DataProvider,
    /// PowerPredictLib and every data item, joins PowerPredictLib's hooks to the add-in, and hands
    /// each report (the items' reported values, as JSON) to the service.
    /// </summary>
    public class Addin
    {
        public static Addin Instance { get; } = new Addin();

        private static readonly List<DataBase> Items = typeof(DataBase).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(DataBase)) && !t.IsAbstract)
            .Select(t => (DataBase)t.GetProperty("Instance")?.GetValue(null)).Where(i => i != null).ToList();

        private Action<string> _report;

        public void Start(Action<string> report)
        {
            Log(LogSeverity.Info, "Start begin");
            _report = report;
            // The items ask the DataProvider as they start: they start once it has connected.
            RpcHelper.OnRpcConnected += OnRpcConnected;
            RpcHelper.Instance.Initialize();
            RpcAgentHelper.Instance.RegistRpcAgent(RpcHelper.Instance.MakeRequest2);
            GaParamHelper.Instance.RegistGaCollector(CollectGaParam);
            TopApHelper.Instance.RegistApChangedNumChanged(ApChangedNumData.Instance.OnTopApChangedNumChanged);
            PowerPredictLib.Entry.Instance.Init();
            DataBase.OnDataReportEvent += Report;
            Log(LogSeverity.Info, "Start end");
        }

        private void OnRpcConnected()
        {
            RpcHelper.OnRpcConnected -= OnRpcConnected;
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var item in Items)
                {
                    item.Initialize();
                    item.WatchData();
                }
                Log(LogSeverity.Info, "Data items started");
            });
        }

        public void Stop()
        {
            Log(LogSeverity.Info, "Stop begin");
            DataBase.OnDataReportEvent -= Report;
            foreach (var item in Items)
            {
                item.UnWatchData();
                item.Finialize();
            }
            RpcHelper.Instance.Finialize();
            Log(LogSeverity.Info, "Stop end");
        }

        /// <summary>
        /// Every public value of every item and the values its Get methods build (the apps of the
        /// GA collection, which GaReport starts anew), named by the item and the value; reading a
        /// reported value advances it to the current state.
        /// </summary>
        private void Report()
        {
            PowerPredictLib.Processes.ProcessInformation.Instance.GaReport();
            var values = new Dictionary<string, object>();
            foreach (var item in Items)
            {
                var members = item.GetType().GetProperties().Where(p => p.GetMethod.IsStatic == false && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                    .Concat(item.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(m => !m.IsSpecialName && m.ReturnType == typeof(object) && m.GetParameters().Length == 0));
                foreach (var member in members)
                {
                    try
                    {
                        values[item.GetType().Name + "." + member.Name] = member is PropertyInfo property ? property.GetValue(item) : ((MethodInfo)member).Invoke(item, null);
                    }
                    catch (Exception ex)
                    {
                        Log(LogSeverity.Error, $"Report {member.Name} has exception: {ex.Message}");
                    }
                }
            }
            _report?.Invoke(JsonConvert.SerializeObject(values));
        }

        /// <summary>
        /// The items' values that PowerPredictLib stores with each sample; flags as 1 or 0.
        /// </summary>
        private Dictionary<string, object> CollectGaParam()
        {
            Func<string, int> flag = value => value == "on" ? 1 : 0;
            using (var key = Registry.LocalMachine.OpenSubKey(Constants.POWERSAVINGMODE_REG_PATH))
            {
                return new Dictionary<string, object>
                {
                    ["@" + PowerPredictLib.Constant.movie_flag_key] = flag(MovieFlagData.Instance.RealTimeValue()),
                    ["@" + PowerPredictLib.Constant.usb_memory_flag_key] = flag(UsbMemoryFlagData.Instance.UsbMemoryFlag),
                    ["@" + PowerPredictLib.Constant.second_diaplsy_key] = flag(SecondDisplayData.Instance.RealTimeValue()),
                    ["@" + PowerPredictLib.Constant.energy_saver_key] = key?.GetValue(Constants.ENERGYSAVER_REG_KEY_NAME) ?? Constants.ENERGYSAVER_UNKOWN,
                    ["@" + PowerPredictLib.Constant.battery_full_charged_capacity_key] = DataItems.Battery_health.BatteryFullChargedCapacityData.Instance.BatteryFullchargedCapacity,
                    ["@" + PowerPredictLib.Constant.battery_cyclecount_key] = DataItems.Battery_health.BatteryCycleCountData.Instance.BatteryCycleCount,
                    ["@" + PowerPredictLib.Constant.lcd_end_brightness_key] = DataProviderHelper.Instance.RequestData(Constants.CONTRACT_USAGE_SITUATION_1, Constants.COMMAND_LCD_BRIGHTNESS),
                    ["@" + PowerPredictLib.Constant.eco_mode_key] = EcoModeData.Instance.ReadEcoMode(),
                };
            }
        }
    }
}
