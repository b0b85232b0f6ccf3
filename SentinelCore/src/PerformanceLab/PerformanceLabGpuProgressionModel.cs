/*
 * Two immutable records carry GPU progression data: one holds a run's state (identity,
 * fingerprints, device, control, value bounds, timing, status, validated value and step history),
 * and the other carries a preview of a proposed run.
 */
namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabGpuProgressionState(
    string Id,
    string ProfileId,
    string CreatedForHardwareFingerprint,
    string CreatedForCapabilityFingerprint,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl Control,
    string BaselineSessionId,
    TimeSpan MinimumObservationDuration,
    double Quantum,
    double MinimumSoftwareValue,
    double MaximumSoftwareValue,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    PerformanceLabGpuProgressionStatus Status,
    double ValidatedValue,
    string Reason,
    string? Error = null)
{
    /// <summary>
    /// Init-only and outside the constructor, so it stays null unless set in an object initializer
    /// or a with-expression.
    /// </summary>
    public string? CurrentSessionId { get; init; }

    public double? FailedValue { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate History without a null
    /// check.
    /// </summary>
    public IReadOnlyList<PerformanceLabGpuProgressionStepRecord> History { get; init; } =
        Array.Empty<PerformanceLabGpuProgressionStepRecord>();
}

/// <summary>
/// Only Success, RequiredSampleCount and Reason are non-nullable; every other member may be null.
/// </summary>
public sealed record PerformanceLabGpuProgressionPreview(
    bool Success,
    string? BaselineSessionId,
    PerformanceLabCandidateControl? Control,
    double? BaselineValue,
    double? Quantum,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    TimeSpan? MinimumObservationDuration,
    int RequiredSampleCount,
    string? ChallengeId,
    string? ConfirmationText,
    string Reason,
    string? Error = null);
