using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Models;
using Sentinel.Core.Storage;

namespace Sentinel.Tests.Hardware;

/// <summary>Inventory and sensors of a made-up machine; CpuModel can be changed to swap the processor.</summary>
internal sealed class TestMachine : IWindowsHardwareInventorySource, IStorageCheckupSource, IHardwareTelemetryCheckupSource
{
    private const CapabilitySupport U = CapabilitySupport.Unknown;
    public string CpuModel { get; set; } = "Test CPU 8-Core";

    private static Task<HardwareSourceResult<T>> Ok<T>(T value) => Task.FromResult(new HardwareSourceResult<T>(value, [], []));

    public Task<HardwareSourceResult<WindowsCapabilityInfo>> ReadWindowsAsync(CancellationToken cancellationToken)
        => Ok(new WindowsCapabilityInfo("Windows 11 Pro", "Professional", "10.0.22631", "22631", "X64", true, ".NET"));

    public Task<HardwareSourceResult<CpuCapabilityInfo>> ReadCpuAsync(CancellationToken cancellationToken)
        => Ok(new CpuCapabilityInfo("AuthenticAMD", CpuModel, "x64", 8, 16, 3600, null, U, CapabilitySupport.Supported, U) { ProcessorId = "P1" });

    public Task<HardwareSourceResult<IReadOnlyList<GpuCapabilityInfo>>> ReadGpusAsync(CancellationToken cancellationToken)
        => Ok<IReadOnlyList<GpuCapabilityInfo>>([new("NVIDIA", "Test GPU", @"PCI\VEN_10DE", 8UL << 30, "31.0.15", null, null, null, false, U, U, U, U, U, U, U, U, U, U)]);

    public Task<HardwareSourceResult<MemoryCapabilityInfo>> ReadMemoryAsync(CancellationToken cancellationToken)
        => Ok(new MemoryCapabilityInfo(32UL << 30, [new("DIMM0", "Maker", 32UL << 30, 3200, "PN-1") { SerialNumber = "S1" }]));

    public Task<HardwareSourceResult<MotherboardCapabilityInfo>> ReadMotherboardAsync(CancellationToken cancellationToken)
        => Ok(new MotherboardCapabilityInfo("Board Inc", "B550", "F10", new DateTime(2023, 1, 5), "", U, U) { SerialNumber = "MB1" });

    public Task<HardwareSourceResult<StorageReadResult>> ReadStorageAsync(CancellationToken cancellationToken)
        => Ok(new StorageReadResult(DateTime.UtcNow, true, [], null));

    public Task<HardwareSourceResult<HardwareTelemetryCapabilityInfo>> ReadTelemetryAsync(CancellationToken cancellationToken)
        => Ok(new HardwareTelemetryCapabilityInfo(
            new HardwareSnapshot(CpuModel, 10, 3600, new SensorReading(45, HardwareMetricSource.LibreHardwareMonitor, "Tctl/Tdie"),
                "Test GPU", 5, 1500, 1000, 8000, new SensorReading(40, HardwareMetricSource.LibreHardwareMonitor, "GPU Core")),
            0, 3, 0, 0, true, 0, ["NCT6798D"], CapabilitySupport.Supported));
}
