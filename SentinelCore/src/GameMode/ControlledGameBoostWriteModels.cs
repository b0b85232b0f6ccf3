/*
 * Two immutable records describe a proposed game-boost write and its outcome; both carry the
 * provider, the device, an optional control, nullable baseline, target and quantum values, and an
 * Error that defaults to null.
 */
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Beyond the shared fields, it holds the device name, the nullable software bounds, a challenge id
/// and the confirmation text.
/// </summary>
public sealed record ControlledGameBoostWritePreview(
    bool Success,
    string ProviderName,
    string DeviceId,
    string DeviceName,
    PerformanceLabCandidateControl? Control,
    double? BaselineValue,
    double? TargetValue,
    double? SoftwareQuantum,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    string ChallengeId,
    string ConfirmationText,
    string Reason,
    string? Error = null);

/// <summary>
/// Its separate applied, restore-attempted, restored and recovery-required flags are stored
/// independently of Success.
/// </summary>
public sealed record ControlledGameBoostWriteResult(
    bool Success,
    bool Applied,
    bool RestoreAttempted,
    bool Restored,
    bool RecoveryRequired,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl? Control,
    double? BaselineValue,
    double? TargetValue,
    double? SoftwareQuantum,
    string Reason,
    string? Error = null);
