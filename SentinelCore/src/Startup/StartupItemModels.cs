namespace Sentinel.Core.Startup;

/// <summary>
/// CpuMilliseconds carries fractional milliseconds converted from logged microseconds. MeasuredAt
/// is the source log's local write time, not UTC.
/// </summary>
internal sealed record StartupImpactMeasurement(
    StartupImpactLevel Level,
    double CpuMilliseconds,
    long DiskBytes,
    DateTime MeasuredAt);

/// <summary>
/// Thresholds deliberately weigh disk as strongly as CPU: a setup helper, updater
/// or sync client may spend few CPU milliseconds while forcing a large amount of
/// work onto boot, antivirus scanning and cold storage.
/// </summary>
public static class StartupImpactPolicy
{
    private const long Kibibyte = 1024L;
    private const long Mebibyte = 1024L * Kibibyte;

    /// <summary>
    /// Invalid input (NaN, infinity or a negative value) yields Unknown, never Low. A metric alone
    /// can raise the level: 0 ms with 4 MiB on disk is High, and 1200 ms with no disk is High.
    /// </summary>
    public static StartupImpactLevel Classify(double cpuMilliseconds, long diskBytes)
    {
        if (!double.IsFinite(cpuMilliseconds) || cpuMilliseconds < 0 || diskBytes < 0)
            return StartupImpactLevel.Unknown;

        // The bounds mix inclusive and exclusive tests: exactly 1000 ms or exactly 3 MiB is
        // Medium, while exactly 300 ms or 300 KiB is already Medium and 5000 ms is Critical.
        if (cpuMilliseconds >= 5000 || diskBytes >= 100 * Mebibyte)
            return StartupImpactLevel.Critical;

        if (cpuMilliseconds > 1000 || diskBytes > 3 * Mebibyte)
            return StartupImpactLevel.High;

        if (cpuMilliseconds >= 300 || diskBytes >= 300 * Kibibyte)
            return StartupImpactLevel.Medium;

        return StartupImpactLevel.Low;
    }
}

/// <summary>
/// The impact members default to Unknown and null when no measurement was resolved for the entry.
/// </summary>
public sealed record StartupItem(
    string Id,
    string Name,
    string Command,
    string? ExecutablePath,
    bool? ExecutableExists,
    string? Publisher,
    StartupItemScope Scope,
    StartupItemSource Source,
    string Location,
    bool? IsEnabled,
    StartupImpactLevel ImpactLevel = StartupImpactLevel.Unknown,
    double? ImpactCpuMilliseconds = null,
    long? ImpactDiskBytes = null,
    DateTime? ImpactMeasuredAt = null)
{
    public bool RequiresAdministrator { get; init; }
}

public sealed record StartupScanError(string Location, string Error);
