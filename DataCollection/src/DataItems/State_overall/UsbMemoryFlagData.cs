/*
 * Reports "on" when at least one disk drive seen through WMI has an interface type containing
 * "USB", otherwise "off". The check is a fresh Win32_DiskDrive query on every read of
 * UsbMemoryFlag, with no caching and no StateChanged notification, so each read costs a WMI query.
 */
using Logging;
using System;
using CALTETIXDataCollectionLib.Helper;
using System.Management;
using System.Linq;

namespace DataCollection.DataItems.State_overall
{
    public class UsbMemoryFlagData : DataBase
    {

        public static UsbMemoryFlagData Instance { get; } = new UsbMemoryFlagData();

        public UsbMemoryFlagData() { }

        public override void Initialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Initialize begin");
            try
            {
                base.Initialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Initialize has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Initialize end");
        }

        public override void Finialize()
        {
            Logger.Log(Logger.LogSeverity.Info, "Finialize begin");
            try
            {
                base.Finialize();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Finialize has exception: " + e.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "Finialize end");
        }

        private bool IsUsbAttach()
        {
            int usbDiskAttachCount = 0;
            try
            {
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // A null InterfaceType becomes null through ?. and the drive is skipped;
                        // the Contains test is case-sensitive.
                        string type = queryObj["InterfaceType"]?.ToString();
                        if (type != null && type.Contains("USB"))
                        {
                            usbDiskAttachCount++;
                        }
                    }
                }
                Logger.Log(Logger.LogSeverity.Info, $"UsbMemoryFlagData This is {usbDiskAttachCount} externally connected USB hard drive.");
            }
            catch (Exception e)
            {
                // A failed query is logged and the count gathered so far is used, so an error
                // before any USB drive is found reads as "off".
                Logger.Log(Logger.LogSeverity.Error, "UsbMemoryFlagData IsUsbAttach has exception: " + e.Message);
            }
            // Any positive count gives true; two USB drives give a count of 2 and the flag "on".
            return usbDiskAttachCount > 0;
        }

        public String UsbMemoryFlag
        {
            get
            {
                if (IsUsbAttach())
                {
                    return "on";
                }
                return "off";
            }
        }
    }
}
