/*
 * Immutable outcome of candidate planning, holding provider and device identity, the planned
 * candidates, rejection messages, a reason and an optional error.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Résultat complet de planification de candidats.
/// </summary>
public sealed record PerformanceLabCandidatePlanResult(
    bool Success,
    string? ProviderName,
    string? DeviceId,
    IReadOnlyList<PerformanceLabPlannedCandidate> Candidates,
    IReadOnlyList<string> Rejections,
    string Reason,
    string? Error = null)
{
    /// <summary>
    /// Builds an unsuccessful result with empty candidate and rejection lists, so callers can
    /// enumerate them without null checks.
    /// </summary>
    public static PerformanceLabCandidatePlanResult Failure(
        string? providerName,
        string? deviceId,
        string reason,
        string? error = null)
        => new(
            Success: false,
            ProviderName: providerName,
            DeviceId: deviceId,
            Candidates: [],
            Rejections: [],
            Reason: reason,
            Error: error);
}
