/*
 * Describes the diagnostics tool's hardware modules as a small class hierarchy. BaseModule derives
 * a contract name and quick and extended descriptions from each subclass's display name. Each
 * subclass only supplies its three fixed strings, e.g. the tool's module name storage and the line
 * key STORAGE.
 */
using System.Collections.Generic;
using Evritra.Vantage.HardwareScanLegacy.Contracts;

namespace Evritra.Vantage.HardwareScanLegacy.Modules
{
    /// <summary>
    /// A hardware module of the diagnostics tool: ModuleId is the tool's module name, Key marks the
    /// module's test lines.
    /// </summary>
    public abstract class BaseModule
    {
        public abstract string ModuleId { get; }

        public abstract string Key { get; }

        public abstract string ModuleName { get; }

        /// <summary>
        /// Spaces are dropped, so "PCI Express" gives SystemManagement.HardwareScan.PCIExpress.
        /// </summary>
        public string ContractName => "SystemManagement.HardwareScan." + ModuleName.Replace(" ", "");

        /// <summary>
        /// Uses the lower-cased name, e.g. "Quick test of the pci express."
        /// </summary>
        public string QuickDescription => $"Quick test of the {ModuleName.ToLowerInvariant()}.";

        public string ExtendedDescription => $"Extended test of the {ModuleName.ToLowerInvariant()}.";

        /// <summary>
        /// A new empty list on each read, so adding to it changes nothing; subclasses override it
        /// to give messages.
        /// </summary>
        public virtual List<Message> PreScanMessages => new List<Message>();
    }

    /// <summary>
    /// Of these modules, only audio and battery are missing from the compatibility list in
    /// Constants.
    /// </summary>
    public class AudioControllerModule : BaseModule
    {
        public override string ModuleId => "audio";
        public override string Key => "AUDIO";
        public override string ModuleName => "Audio";
    }

    public class BatteryModule : BaseModule
    {
        public override string ModuleId => "battery";
        public override string Key => "BATTERY";
        public override string ModuleName => "Battery";
    }

    public class CPUModule : BaseModule
    {
        public override string ModuleId => "cpu";
        public override string Key => "CPU";
        public override string ModuleName => "CPU";
    }

    public class MotherboardModule : BaseModule
    {
        public override string ModuleId => "motherboard";
        public override string Key => "MOTHERBOARD";
        public override string ModuleName => "Motherboard";
    }

    public class PCIExpressModule : BaseModule
    {
        /// <summary>
        /// The three strings differ in form here: pci_express, PCIE, and a display name with a
        /// space.
        /// </summary>
        public override string ModuleId => "pci_express";
        public override string Key => "PCIE";
        public override string ModuleName => "PCI Express";
    }

    public class WirelessModule : BaseModule
    {
        public override string ModuleId => "wireless";
        public override string Key => "WIRELESS";
        public override string ModuleName => "Wireless";
    }

    public class StorageModule : BaseModule
    {
        public override string ModuleId => "storage";
        public override string Key => "STORAGE";
        public override string ModuleName => "Storage";
    }

    public class MemoryModule : BaseModule
    {
        public override string ModuleId => "memory";
        public override string Key => "MEMORY";
        public override string ModuleName => "Memory";
    }
}
