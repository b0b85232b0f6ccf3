namespace Sentinel.Core.Drivers;

/// <summary>
/// Outcome record of the signed-catalog route.
/// </summary>
public sealed record CatalogInstallOutcome(
    bool Succeeded,
    bool RebootRequired,
    string? ErrorCode = null,
    string? Error = null);
