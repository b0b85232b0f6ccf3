using System;
using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

/// <summary>CPU, GPU and memory signals captured at one point of a game session.</summary>
public sealed record GameModeSessionMetrics(
    DateTime TimestampUtc,
    double? CpuLoadPercent,
    double? GpuLoadPercent,
    double? MemoryLoadPercent,
    double? GameCpuPercent,
    long? GameWorkingSetBytes,
    IReadOnlyList<GameModeHeavyProcess> HeavyBackgroundProcesses);

/// <summary>
/// One heavy background process seen at a snapshot. The nullable fields stay null when a reading
/// was not taken. ProcessId may be reused by the OS after exit, so pair it with Name when matching
/// across snapshots.
/// </summary>
public sealed record GameModeHeavyProcess(
    int ProcessId,
    string Name,
    double? CpuPercent,
    long? WorkingSetBytes,
    double? DiskBytesPerSecond);

/// <summary>
/// Snapshot of a finished session, with metrics taken before the mode and at its end.
/// </summary>
public sealed record GameModeSessionReport(
    string? ExecutableName,
    string? DisplayName,
    DateTime StartedAtUtc,
    DateTime EndedAtUtc,
    TimeSpan Duration,
    bool AutoActivatedGameMode,
    GameModeSessionMetrics Before,
    GameModeSessionMetrics End,
    GameModeProcessPriorityState GamePriorityBeforeRestore,
    GameModeProcessPriorityState GamePriorityAfterRestore,
    string Message)
{
    /// <summary>Tuning state recorded for the session.</summary>
    public GameBoostTuningSessionState Tuning { get; init; } = GameBoostTuningSessionState.NotRequested;

    /// <summary>Telemetry summary recorded for the session.</summary>
    public GameBoostSessionSummary? Telemetry { get; init; }

    /// <summary>Whether fan boost was allowed for the session.</summary>
    public bool FanBoostAllowed { get; init; } = true;

    /// <summary>Whether hardware tuning was allowed for the session.</summary>
    public bool HardwareTuningAllowed { get; init; } = true;
}
