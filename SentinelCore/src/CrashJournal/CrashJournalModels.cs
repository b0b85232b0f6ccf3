/*
 * Immutable record types for unexpected-shutdown entries with their computed silence gap, a
 * versioned journal file holding them with optional dismissal data, activity windows, and
 * Kernel-Power restart and bug-check report events.
 */
namespace Sentinel.Core.CrashJournal;

public sealed record UnexpectedShutdownRecord(
    string Id,
    DateTime RestartUtc,
    DateTime? LastAliveUtc,
    UnexpectedShutdownKind Kind,
    uint BugCheckCode,
    string BugCheckName,
    string BugCheckParameters,
    string DumpPath,
    CrashTelemetry Telemetry,
    IReadOnlyList<CrashSignal> Signals)
{
    /// <summary>
    /// Gap from last alive to restart, clamped at zero. For example, alive at 10:00:00 and restart
    /// at 10:00:45 gives 45, and a last-alive time after the restart gives 0. It is null when
    /// LastAliveUtc is null.
    /// </summary>
    public double? SilenceSeconds => LastAliveUtc is { } lastAliveUtc
        ? Math.Max(0, (RestartUtc - lastAliveUtc).TotalSeconds)
        : null;
}

/// <summary>
/// DismissedIds and DismissedBeforeUtc default to null when omitted.
/// </summary>
public sealed record CrashJournalFile(
    int Version,
    DateTime LastScanUtc,
    IReadOnlyList<UnexpectedShutdownRecord> Records,
    IReadOnlyList<string>? DismissedIds = null,
    DateTime? DismissedBeforeUtc = null);

public sealed record SentinelActivityWindow(DateTime StartUtc, DateTime EndUtc, string Name);

public sealed record KernelPowerRestartEvent(
    DateTime TimeUtc,
    long RecordId,
    uint BugCheckCode,
    bool LongPowerButtonPress);

public sealed record BugCheckReportEvent(
    DateTime TimeUtc,
    uint Code,
    string Parameters,
    string DumpPath);
