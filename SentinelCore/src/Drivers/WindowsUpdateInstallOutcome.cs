namespace Sentinel.Core.Drivers;

/// <summary>
/// Outcome record of the real Windows Update path.
/// </summary>
public sealed record WindowsUpdateInstallOutcome(
    bool Succeeded,
    bool RebootRequired,
    string? ErrorCode,
    string? Error = null);
