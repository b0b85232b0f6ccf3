/*
 * Holds one monitoring reading of CPU, GPU, memory, network and drive values as an immutable
 * record. Nullable sensor fields can be left empty, while memory and network figures are plain
 * doubles.
 */
namespace Sentinel.Core.Models;

/// <summary>
/// Valeurs statiques décrivant un instant de surveillance.
/// </summary>
public sealed record SystemSnapshot(
    DateTime Timestamp,
    string CpuName,
    double? CpuLoadPercent,
    double? CpuTemperatureC,
    double? CpuFrequencyMhz,
    string GpuName,
    double? GpuLoadPercent,
    double? GpuFrequencyMhz,
    double? GpuTemperatureC,
    double? GpuMemoryUsedMb,
    double? GpuMemoryTotalMb,
    double TotalMemoryGb,
    double UsedMemoryGb,
    double MemoryLoadPercent,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    IReadOnlyList<DriveSnapshot> Drives)
{
    /// <summary>
    /// A fallback reading with placeholder names, no drives and every value null or zero; its
    /// Timestamp is set once, when the static property is first initialized.
    /// </summary>
    public static SystemSnapshot Empty { get; } = new(
        DateTime.Now,
        CpuName: "CPU non détecté",
        null,
        null,
        null,
        GpuName: "GPU non détecté",
        null,
        null,
        null,
        null,
        null,
        0,
        0,
        0,
        0,
        0,
        Array.Empty<DriveSnapshot>());

    /// <summary>
    /// The positional constructor does not take the power readings, so they stay null unless set
    /// with an object initializer or a with expression.
    /// </summary>
    public double? CpuPowerWatts { get; init; }
    public double? GpuPowerWatts { get; init; }
}
