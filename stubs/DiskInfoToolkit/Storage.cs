// Stand-in for the DiskInfoToolkit disk library, which NuGet does not serve here.
// It holds only the members this project calls and finds no disk: the loaded list is empty,
// so StorageMonitor takes its own Windows (WMI) path.
namespace DiskInfoToolkit
{
    public enum DiskStatus { Good, Caution, Bad }

    public sealed class SmartInfo
    {
        public int? Temperature { get; init; }
        public sbyte? Life { get; init; }
        public DiskStatus DiskStatus { get; init; }
        public ulong? MeasuredPowerOnHours { get; init; }
        public ulong? PowerOnCount { get; init; }
    }

    public sealed class Partition
    {
        public char? DriveLetter { get; init; }
    }

    public sealed class Storage
    {
        public int DriveNumber { get; init; }
        public SmartInfo? Smart { get; init; }
        public string? PhysicalPath { get; init; }
        public string? Model { get; init; }
        public string? FirmwareRev { get; init; }
        public string? Firmware { get; init; }
        public Enums.Interop.StorageBusType BusType { get; init; }
        public ulong TotalSize { get; init; }
        public List<Partition>? Partitions { get; init; }
        public bool IsNVMe { get; init; }
        public bool IsSSD { get; init; }

        public void Update() { }
    }

    public static class StorageManager
    {
        /// <summary>Null until loaded; a load finds no disk.</summary>
        public static List<Storage>? Storages { get; private set; }

        public static void ReloadStorages() => Storages = new List<Storage>();
    }
}

namespace DiskInfoToolkit.Enums.Interop
{
    /// <summary>Windows STORAGE_BUS_TYPE numbering.</summary>
    public enum StorageBusType { BusTypeUnknown = 0, BusTypeNvme = 17 }
}
