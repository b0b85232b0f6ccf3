namespace Sentinel.Core.Drivers;

/// <summary>
/// Outcome record of the removal path.
/// </summary>
public sealed record PackageRemovalOutcome(
    bool Succeeded,
    string? ErrorCode,
    string? Detail = null);
