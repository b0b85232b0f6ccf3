/*
 * Defines an immutable positional record holding one preview result: a success flag, a baseline
 * session identifier, a required sample count and nullable values that may be absent.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Only Success, BaselineSessionId and RequiredSampleCount are non-nullable; Error defaults to
/// null, so constructors may omit it, and record equality compares every listed value.
/// </summary>
public sealed record PerformanceLabCandidateServicePreview(
    bool Success,
    string BaselineSessionId,
    string? ProfileId,
    PerformanceLabCandidateControl? Control,
    double? BaselineValue,
    double? TargetValue,
    double? SoftwareQuantum,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    TimeSpan? MinimumObservationDuration,
    int RequiredSampleCount,
    string? ChallengeId,
    string? ConfirmationText,
    string? Reason,
    string? Error = null);
