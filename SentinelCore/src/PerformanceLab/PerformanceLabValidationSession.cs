using System;
using Sentinel.Core.GameMode;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Immutable state for one manual Performance Lab tuning validation.
/// </summary>
public sealed record PerformanceLabValidationSession(
    string Id,
    string ProfileId,
    string CreatedForHardwareFingerprint,
    string CreatedForCapabilityFingerprint,
    string ProviderName,
    int ValidationSchemaVersion,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    PerformanceLabValidationStage Stage,
    GameBoostTuningProviderDescriptor? Baseline = null,
    bool HardwareWriteOccurred = false,
    string Reason = "",
    string? Error = null)
{
    /// <summary>
    /// The candidate being validated. Null when the session has no candidate.
    /// </summary>
    public PerformanceLabCandidateDefinition? Candidate { get; init; }

    /// <summary>
    /// The evidence gathered during the validation window.
    /// Null for sessions without evidence.
    /// </summary>
    public PerformanceLabEvidenceSummary? Evidence { get; init; }

    /// <summary>
    /// The stability / reliability evidence gathered during the validation
    /// window. Null for sessions without stability evidence.
    /// </summary>
    public PerformanceLabStabilityEvidenceSummary? StabilityEvidence { get; init; }

    /// <summary>
    /// The baseline session a recalibration session uses as its starting
    /// point. Null for ordinary validation sessions.
    /// </summary>
    public string? BaselineSessionId { get; init; }

    /// <summary>
    /// The UTC time the candidate was applied to hardware; null for a
    /// session that was never applied. Kept distinct from <see cref="CreatedAtUtc"/>
    /// and <see cref="UpdatedAtUtc"/>.
    /// </summary>
    public DateTime? AppliedAtUtc { get; init; }

    /// <summary>
    /// True only after the restore completed successfully.
    /// See <see cref="RequiresRecovery"/>.
    /// </summary>
    public bool RestoreConfirmed { get; init; }

    /// <summary>
    /// True only for a session created by the recalibration path; false for a
    /// normal validation session.
    /// </summary>
    public bool IsRecalibration { get; init; }

    /// <summary>True when the session reached a terminal stage and no further
    /// transition is expected.</summary>
    public bool IsTerminal => Stage is PerformanceLabValidationStage.Validated
        or PerformanceLabValidationStage.BaselineVerified
        or PerformanceLabValidationStage.CandidateVerified
        or PerformanceLabValidationStage.Aborted
        or PerformanceLabValidationStage.RecoveryRequired
        or PerformanceLabValidationStage.Failed;

    /// <summary>True when the session ended without a clean restore confirmation and
    /// needs the manual recovery flow.</summary>
    public bool RequiresRecovery => Stage == PerformanceLabValidationStage.RecoveryRequired;
}
