/*
 * Immutable records describing auto-calibration data: a preview with a per-control plan, a
 * per-control result, and one final validation attempt over a chosen set of controls.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Error defaults to null when omitted, while Success and Reason must always be supplied.
/// </summary>
public sealed record PerformanceLabAutoCalibrationPreview(
    bool Success,
    string? BaselineSessionId,
    IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> Plan,
    TimeSpan? SearchStepMinimumObservationDuration,
    TimeSpan? FinalValidationMinimumObservationDuration,
    string? ChallengeId,
    string? ConfirmationText,
    string Reason,
    string? Error = null);

/// <summary>
/// Every numeric field is nullable, so a plan entry can be built without a baseline, quantum or
/// software bounds.
/// </summary>
public sealed record PerformanceLabAutoCalibrationControlPlan(
    PerformanceLabCandidateControl Control,
    bool Available,
    double? BaselineValue,
    double? Quantum,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    string Reason);

/// <summary>
/// RetainedValue, FailedValue and LastVerifiedSessionId are all nullable, so a result may carry
/// none of them.
/// </summary>
public sealed record PerformanceLabAutoCalibrationControlResult(
    PerformanceLabCandidateControl Control,
    PerformanceLabAutoCalibrationControlOutcome Outcome,
    double? BaselineValue,
    double? RetainedValue,
    double? FailedValue,
    string Reason,
    string? LastVerifiedSessionId);

/// <summary>
/// SessionId is nullable, so an attempt can be recorded without one.
/// </summary>
public sealed record PerformanceLabAutoCalibrationFinalValidationAttempt(
    IReadOnlyList<PerformanceLabCandidateControl> IncludedControls,
    bool Success,
    string Reason,
    string? SessionId);
