/*
 * Immutable positional record reporting an outcome, with separate flags for whether a value was
 * applied, restore attempted, and restored.
 */
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Control and Value may be null; Error defaults to null when omitted.
/// </summary>
public sealed record CpuSameValueSmokeResult(
    bool Success,
    bool Applied,
    bool RestoreAttempted,
    bool Restored,
    string ProviderName,
    string DeviceId,
    PerformanceLabCandidateControl? Control,
    double? Value,
    string Reason,
    string? Error = null);
