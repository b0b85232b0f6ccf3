/*
 * Immutable records describing a performance lab candidate and the result of building one; a
 * candidate pairs a validated tuning with its source, provider, optional device and a flag marking
 * a no-op baseline.
 */
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabCandidateDefinition(
    string Id,
    DateTime CreatedAtUtc,
    string Source,
    string ProviderName,
    string? DeviceId,
    SentinelValidatedTuning Tuning,
    bool IsNoOpBaseline);

/// <summary>
/// Candidate is declared nullable, while Reason is required for every result.
/// </summary>
public sealed record PerformanceLabCandidateBuildResult(
    bool Success,
    PerformanceLabCandidateDefinition? Candidate,
    string Reason);
