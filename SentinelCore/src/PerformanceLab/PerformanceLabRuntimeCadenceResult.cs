/*
 * Record holding a cadence result: success, nullable intervals, reason, optional error.
 */
namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabRuntimeCadenceResult(
    bool Success,
    TimeSpan? EffectiveInterval,
    TimeSpan? MeasuredInterval,
    string Reason,
    string? Error = null);
