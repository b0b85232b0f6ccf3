/*
 * Immutable positional record holding a preview's success flag, provider, device, control, current
 * value, challenge identifier and confirmation text.
 */
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Control and CurrentValue may be null; Error defaults to null when omitted.
/// </summary>
public sealed record CpuSameValueSmokePreview(
    bool Success,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl? Control,
    double? CurrentValue,
    string ChallengeId,
    string ConfirmationText,
    string Reason,
    string? Error = null);
