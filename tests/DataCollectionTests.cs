/*
 * Exercises the DataCollection add-in and the DataProvider's app handler inside the test process,
 * with no service. The two state tests drive the SecondDisplayData singleton through the enable
 * and send_gadata_interval values under HKLM and watch the static update and report events. They
 * remove their handlers in finally, so later tests see none. The app test lists this machine's
 * processes through AppHandler, taken from the provider assembly by extern alias.
 */
extern alias provider;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DataCollection;
using DataCollection.DataItems.State_other1;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using AppHandler = provider::DataCollection.Rpc.Handler.AppHandler;

namespace Tests
{
    /// <summary>
    /// The DataCollection add-in's state changes and the DataProvider's app handler, in this process.
    /// </summary>
    public class DataCollectionTests
    {
        private static void SetCollection(int enable, int sendInterval)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\DataCollection"))
            {
                key.SetValue("enable", enable);
                key.SetValue("send_gadata_interval", sendInterval);
            }
        }

        [Fact]
        public void StateChangesOnlyWithConsentAndAfterTheInterval()
        {
            var events = new List<string>();
            OnDataUpdateDelegate update = () => events.Add("update");
            OnDataReportDelegate report = () => events.Add("report");
            DataBase.OnDataUpdateEvent += update;
            DataBase.OnDataReportEvent += report;
            try
            {
                // The four calls below return false, true, false, true. The event list shows that
                // each true call raised an update followed by a report, while the false calls
                // raised nothing.
                SetCollection(0, 0);
                Assert.False(SecondDisplayData.Instance.StateChanged());
                // force gives a change even without consent.
                Assert.True(SecondDisplayData.Instance.StateChanged(force: true));

                // With consent but an interval of 100000 not yet passed, no change is made.
                SetCollection(1, 100000);
                Assert.False(SecondDisplayData.Instance.StateChanged());

                SetCollection(1, 0);
                Assert.True(SecondDisplayData.Instance.StateChanged());
                Assert.Equal(new[] { "update", "report", "update", "report" }, events);
            }
            finally
            {
                DataBase.OnDataUpdateEvent -= update;
                DataBase.OnDataReportEvent -= report;
            }
        }

        [Fact]
        public void AReportTellsTheEndedStateAndTheNextReadTheNewOne()
        {
            string reported = null;
            // The handler reads the value while the report is raised, so it catches the state that
            // is ending.
            OnDataReportDelegate report = () => reported = SecondDisplayData.Instance.SecondDisplay;
            DataBase.OnDataReportEvent += report;
            try
            {
                SetCollection(1, 0);
                SecondDisplayData.Instance.RefreshData(); // no DataProvider: one display, "off"
                SecondDisplayData.Instance.OnDisplayCountChanged(2);
                // The report carries off, the state before two displays; the item holds on only
                // after the report.
                Assert.Equal("off", reported);
                Assert.Equal("on", SecondDisplayData.Instance.SecondDisplay);

                SetCollection(0, 0); // no consent: no report, the change shows at once
                SecondDisplayData.Instance.OnDisplayCountChanged(1);
                Assert.Equal("off", SecondDisplayData.Instance.SecondDisplay);
                // Still off: without consent no report was raised for this change.
                Assert.Equal("off", reported);
            }
            finally
            {
                DataBase.OnDataReportEvent -= report;
            }
        }

        [Fact]
        public void AppHandlerListsThisMachinesProcesses()
        {
            var self = Process.GetCurrentProcess();
            // This process's name becomes the white list, so it counts as an app and the sleep
            // process does not. The value is left in place after the test.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\DataCollection\Coefficient"))
            {
                key.SetValue("service_white_list", self.ProcessName);
            }
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                // The payload's data field is itself JSON text, so it is parsed twice.
                var apps = JArray.Parse((string)JObject.Parse(AppHandler.HandleCommand("get_apps", string.Empty).Payload)["data"]);
                var mine = apps.Single(a => a["ids"].Values<int>().Contains(self.Id));
                Assert.Equal(self.ProcessName, (string)mine["app_name"]);
                Assert.True((bool)mine["is_app"]);
                Assert.False((bool)apps.Single(a => a["ids"].Values<int>().Contains(sleep.Id))["is_app"]);

                var names = JsonConvert.DeserializeObject<List<string>>(AppHandler.HandleCommand("get_application_info", string.Empty).Payload);
                Assert.Contains(self.ProcessName, names);
                // A process not on the white list is named with the $CALTETIX_SERVICE$ suffix.
                Assert.Contains("sleep$CALTETIX_SERVICE$", names);
                // Killed here so the 30-second sleep does not outlive the test.
                sleep.Kill();
            }
        }
    }
}
