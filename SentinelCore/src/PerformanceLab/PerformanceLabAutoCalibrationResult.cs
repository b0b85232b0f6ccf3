/*
 * Holds an immutable snapshot of an auto-calibration run: its outcome, the current control and
 * target, per-control results, final validation attempts and generator state.
 */
using System.Collections.Generic;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabAutoCalibrationResult(
    bool Success,
    PerformanceLabAutoCalibrationStatus Status,
    string CalibrationId,
    PerformanceLabCandidateControl? CurrentControl,
    double? CurrentTargetValue,
    bool InFinalValidation,
    IReadOnlyList<PerformanceLabAutoCalibrationControlResult> Results,
    IReadOnlyList<PerformanceLabAutoCalibrationFinalValidationAttempt> FinalValidationAttempts,
    string PromotableSessionId,
    string Reason,
    string? Error = null)
{
    /// <summary>
    /// These init-only members sit outside the positional constructor, so they can be set only by
    /// object initializers or with-expressions, and stay null or false when omitted.
    /// </summary>
    public PerformanceLabSustainedValidationProgress? ValidationProgress { get; init; }
    public bool GeneratorActive { get; init; }
    public string? GeneratorStatusReason { get; init; }
}
