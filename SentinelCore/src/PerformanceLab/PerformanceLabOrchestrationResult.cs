/*
 * Immutable outcome of a Performance Lab orchestration run, with success, status, session id,
 * timings, observed against required sample counts, restore confirmation, reason and optional
 * error text. IsRecalibration is set separately through an init accessor.
 */
namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabOrchestrationResult(
    bool Success,
    PerformanceLabOrchestrationStatus Status,
    string SessionId,
    TimeSpan? Elapsed,
    TimeSpan? MinimumObservationDuration,
    int ObservedSampleCount,
    int RequiredSampleCount,
    bool RestoreConfirmed,
    string Reason,
    string? Error = null)
{
    public bool IsRecalibration { get; init; }
}
