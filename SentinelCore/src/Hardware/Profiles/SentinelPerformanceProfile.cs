/*
 * Declares immutable records for a hardware performance profile and for the results of generating,
 * loading, saving or changing profiles, each of which pairs a profile list with warnings or a
 * status.
 */
namespace Sentinel.Core.Hardware.Profiles;

/// <summary>
/// As a positional record, each value is set once through the constructor; InvalidationReason and
/// TuningDefinition are nullable.
/// </summary>
public sealed record SentinelPerformanceProfile(
    string Id,
    string Name,
    SentinelProfileType Type,
    SentinelProfileStatus Status,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string CreatedForHardwareFingerprint,
    string CreatedForCapabilityFingerprint,
    int ProfileSchemaVersion,
    SentinelProfileCapabilities Capabilities,
    SentinelProfileRequirements Requirements,
    IReadOnlyList<SentinelProfileReason> Reasons,
    string? InvalidationReason,
    SentinelProfileTuningDefinition? TuningDefinition);

public sealed record SentinelProfileGenerationResult(
    IReadOnlyList<SentinelPerformanceProfile> Profiles,
    IReadOnlyList<string> Warnings);

public sealed record SentinelProfileLoadResult(
    SentinelProfileStoreStatus Status,
    IReadOnlyList<SentinelPerformanceProfile> Profiles,
    string? Warning);

/// <summary>
/// Error defaults to null, so a successful result can be built from Success alone.
/// </summary>
public sealed record SentinelProfileSaveResult(
    bool Success,
    string? Error = null);

/// <summary>
/// Carries the resulting profiles together with the save outcome and any warnings.
/// </summary>
public sealed record SentinelProfileOperationResult(
    IReadOnlyList<SentinelPerformanceProfile> Profiles,
    SentinelProfileSaveResult SaveResult,
    IReadOnlyList<string> Warnings);
