using Sentinel.Core.Storage;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// One source's answer: Value is null when the source produced nothing; warnings and errors are kept
/// apart so a value can still come with warnings.
/// </summary>
public sealed record HardwareSourceResult<T>(
    T? Value,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

public interface IWindowsHardwareInventorySource
{
    Task<HardwareSourceResult<WindowsCapabilityInfo>> ReadWindowsAsync(CancellationToken cancellationToken);
    Task<HardwareSourceResult<CpuCapabilityInfo>> ReadCpuAsync(CancellationToken cancellationToken);
    Task<HardwareSourceResult<IReadOnlyList<GpuCapabilityInfo>>> ReadGpusAsync(CancellationToken cancellationToken);
    Task<HardwareSourceResult<MemoryCapabilityInfo>> ReadMemoryAsync(CancellationToken cancellationToken);
    Task<HardwareSourceResult<MotherboardCapabilityInfo>> ReadMotherboardAsync(CancellationToken cancellationToken);
}

public interface IStorageCheckupSource
{
    Task<HardwareSourceResult<StorageReadResult>> ReadStorageAsync(CancellationToken cancellationToken);
}

public interface IHardwareTelemetryCheckupSource
{
    Task<HardwareSourceResult<HardwareTelemetryCapabilityInfo>> ReadTelemetryAsync(CancellationToken cancellationToken);
}
