/*
 * Two immutable records carry data about a CPU control change: one for the planned change before
 * it runs, one for whether it was applied and restored.
 */
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Only Error and RawCurrentValue default to null; every other parameter must be passed.
/// </summary>
public sealed record CpuChangedValueSmokePreview(
    bool Success,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl? Control,
    double? CurrentValue,
    double? TargetValue,
    double? Quantum,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    string? ChallengeId,
    string? ConfirmationText,
    string Reason,
    string? Error = null,
    double? RawCurrentValue = null);

/// <summary>
/// Only Error has a default.
/// </summary>
public sealed record CpuChangedValueSmokeResult(
    bool Success,
    bool Applied,
    bool RestoreAttempted,
    bool Restored,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl? Control,
    double? BaselineValue,
    double? TargetValue,
    string Reason,
    string? Error = null);
