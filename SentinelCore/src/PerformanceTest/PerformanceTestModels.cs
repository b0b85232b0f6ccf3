namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Context recorded when a performance session starts.
/// </summary>
public sealed record PerformanceTestContext(bool GameModeActive, bool GameBoostTuningApplied, int? MemorySpeedMhz);

/// <summary>
/// Session metadata kept in a compact JSON file. Raw frame-time samples are deliberately stored separately.
/// </summary>
public sealed record PerformanceSessionSummary(
    string Id,
    string Label,
    string Application,
    DateTime StartedUtc,
    double DurationSeconds,
    PerformanceTestContext Context,
    FrameStatistics Statistics)
{
    /// <summary>
    /// Separates automatically recorded sessions so pruning keeps up to 30 of them apart from the
    /// 40 manual ones.
    /// </summary>
    public bool Automatic { get; init; }
    public bool Truncated { get; init; }
}

/// <summary>
/// Snapshot of the current performance test state.
/// </summary>
public sealed record PerformanceTestStatus(
    PerformanceTestState State,
    string? Code,
    string? Application,
    DateTime? StartedUtc,
    double ElapsedSeconds,
    string? LastSessionId);
