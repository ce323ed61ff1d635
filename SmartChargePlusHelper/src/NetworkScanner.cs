/*
 * Each Scan call takes one snapshot under a lock shared by all instances, picks an active
 * non-loopback interface and inserts one row into the lazily opened store. Any exception is logged
 * and swallowed, so the raising event keeps working.
 */
using Evritra.Devices;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartChargePlus.NetworkAnalyze
{
    /// <summary>
    /// Records the half hour's network (the connected interface's index) and power line state in
    /// the store; no meeting is known here, so the meeting flag stays 0.
    /// </summary>
    public class NetworkScanner
    {
        private static readonly object Locker = new object();

        /// <summary>
        /// The (object, EventArgs) signature lets Scan be attached directly as an event handler.
        /// </summary>
        public void Scan(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("Scan Start.");
            lock (Locker)
            {
                try
                {
                    // Takes the first matching interface in the order the system lists them; with
                    // none up, no row is written.
                    var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(v =>
                        v.OperationalStatus == OperationalStatus.Up && v.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                    if (network != null)
                    {
                        // A single timestamp feeds recordDate, hour and half, so the three fields
                        // cannot disagree.
                        var now = DateTime.Now;
                        NetWorkSqlLite.Db.Insert(new NetworkData
                        {
                            netId = network.GetIPProperties().GetIPv4Properties().Index,
                            recordDate = now,
                            hour = now.Hour,
                            half = now.Minute >= 30 ? 1 : 0,
                            ac = PowerStatus.PowerLineStatus == PowerLineStatus.Online ? 1 : 0,
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Scan Has An Exception: " + ex.Message);
                }
            }
            LogUtil.Logger.Info("Scan End.");
        }
    }
}
