/*
 * Singleton data items that report fixed hardware identity values: battery design capacity, CPU
 * description, display size, physical memory, product name, SKU and system family. Each class
 * reads its value once in Initialize, after base.Initialize, stores it as a string and returns
 * that cached string from its property without reading the hardware again. Initialize and
 * Finialize log begin and end and swallow exceptions, so a failed read leaves the property as an
 * empty string. DisplaySizeData alone gets its value through DataProviderHelper and can be
 * overwritten later through UpdateDisplaySize.
 */
using System;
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

namespace DataCollection.DataItems.Sku_hw
{
    /// <summary>
    /// Reports the battery design capacity from HardwareInfo as text, read once at Initialize.
    /// </summary>
    public class BatteryDesigncapacityData : DataBase
    {
        /// <summary>
        /// Single shared instance; the private constructor prevents others.
        /// </summary>
        public static BatteryDesigncapacityData Instance { get; } = new BatteryDesigncapacityData();


        /// <summary>
        /// Empty until Initialize has read the capacity successfully.
        /// </summary>
        string _report_battery_design_capacity = string.Empty;
        private BatteryDesigncapacityData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                // Base setup runs first; if it throws, the hardware read below is skipped and the
                // field stays empty.
                base.Initialize();

                _report_battery_design_capacity = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetBatteryDesignCapacity().ToString();
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "Initialize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "Initialize end");
        }
        /// <summary>
        /// Only delegates to the base; the cached value is not cleared, so the property still
        /// returns it afterward.
        /// </summary>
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

        public string BatteryDesigncapacity
        {
            get
            {
                return _report_battery_design_capacity;
            }
        }
    }

    /// <summary>
    /// Reports the CPU description string from HardwareInfo, read once at Initialize.
    /// </summary>
    public class CpuData : DataBase
    {
        public static CpuData Instance { get; } = new CpuData();

        string _report_cpu_data = string.Empty;
        private CpuData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
                // The string is stored as returned by HardwareInfo, with no ToString conversion as
                // in the numeric items.
                _report_cpu_data = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetCPUDescription();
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
        /// Returns the cached description, or empty if Initialize failed.
        /// </summary>
        public string Cpu
        {
            get
            {
                return _report_cpu_data;
            }
        }
    }

    /// <summary>
    /// DisplaySize data item
    /// </summary>
    public class DisplaySizeData : DataBase
    {
        /// <summary>
        /// Unlike the other items in this group, the value comes from a data provider request
        /// rather than HardwareInfo and can be replaced after Initialize.
        /// </summary>
        public static DisplaySizeData Instance { get; } = new DisplaySizeData();

        string _report_display_size = string.Empty;
        private DisplaySizeData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();
                // Fetches the size through GetDisplaySize once; later changes arrive only through
                // UpdateDisplaySize.
                _report_display_size = GetDisplaySize();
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
        public string DisplaySize
        {
            get
            {
                return _report_display_size;
            }
        }
        /// <summary>
        /// Replaces the cached size with any caller-supplied string, including null or empty,
        /// without validation.
        /// </summary>
        public void UpdateDisplaySize(string displaySize)
        {
            Log(LogSeverity.Information, "UpdateDisplaySize begin, displaySize：" + displaySize);
            try
            {
                _report_display_size = displaySize;
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, "UpdateDisplaySize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "UpdateDisplaySize end");
        }

        /// <summary>
        /// Get the DisplaySize by DataProvider
        /// </summary>
        /// <returns></returns>
        public string GetDisplaySize()
        {
            // Public, so callers can query the provider again; the result is returned only, and
            // the cached field changes only in Initialize and UpdateDisplaySize.
            Log(LogSeverity.Information, "GetDisplaySize begin");
            string retValue = string.Empty;
            try
            {
                // Get the data by DataProvider
                retValue = DataProviderHelper.Instance.RequestData("sku_hw", "get_screen_size");
            }
            catch (Exception ex)
            {
                // On a provider failure the empty default is returned and logged.
                Log(LogSeverity.Error, "GetDisplaySize has exception: " + ex.Message);
            }
            Log(LogSeverity.Information, "GetDisplaySize end, retValue:" + retValue);
            return retValue;
        }
    }

    /// <summary>
    /// Reports physical memory from HardwareInfo as text, converted with ToString once at
    /// Initialize.
    /// </summary>
    public class PhysicalMemoryData : DataBase
    {
        public static PhysicalMemoryData Instance { get; } = new PhysicalMemoryData();

        string _report_physical_memory = string.Empty;
        private PhysicalMemoryData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();

                // If HardwareInfo throws, the field keeps its empty default.
                _report_physical_memory = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetPhysicalMemory().ToString();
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

        public string PhysicalMemory
        {
            get
            {
                return _report_physical_memory;
            }
        }
    }

    /// <summary>
    /// Reports the system product name from HardwareInfo, read once at Initialize.
    /// </summary>
    public class ProductNameData : DataBase
    {
        public static ProductNameData Instance { get; } = new ProductNameData();


        string _report_product_name = string.Empty;
        private ProductNameData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();

                // Stored as returned; the property gives this value back without another query.
                _report_product_name = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetSystemProductName();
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
        public string ProductName
        {
            get
            {
                return _report_product_name;
            }
        }
    }

    /// <summary>
    /// Sku name
    /// </summary>
    public class SkuNameData : DataBase
    {
        /// <summary>
        /// Reports the system SKU string from HardwareInfo, read once at Initialize.
        /// </summary>
        public static SkuNameData Instance { get; } = new SkuNameData();

        string _report_sku_name = string.Empty;
        private SkuNameData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();

                // If the query throws, SkuName stays empty for the life of the instance unless
                // Initialize runs again.
                _report_sku_name = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetSystemSKU();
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
        public string SkuName
        {
            get
            {
                return _report_sku_name;
            }
        }
    }

    /// <summary>
    /// Reports the system family string from HardwareInfo, read once at Initialize.
    /// </summary>
    public class SystemFamilyData : DataBase
    {
        public static SystemFamilyData Instance { get; } = new SystemFamilyData();

        string _report_system_family = string.Empty;
        private SystemFamilyData() : base() { }

        public override void Initialize()
        {
            Log(LogSeverity.Information, "Initialize begin");
            try
            {
                base.Initialize();

                // Same read-once pattern; a failure here leaves SystemFamily empty.
                _report_system_family = CALTETIXDataCollectionLib.SKU.HardwareInfo.GetSystemFamily();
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
        /// Returns the cached family string without querying HardwareInfo.
        /// </summary>
        public string SystemFamily
        {
            get
            {
                return _report_system_family;
            }
        }
    }


} // end of namespace
