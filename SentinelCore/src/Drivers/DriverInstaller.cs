namespace Sentinel.Core.Drivers;

/// <summary>Coarse stage of an install, for a progress indicator.</summary>
public sealed record DriverInstallProgress(DriverInstallPhase Phase, int Percent = 0);

/// <summary>Outcome of one driver operation, returned to the caller together with its <see cref="DriverHistoryEntry"/>.</summary>
public sealed record DriverInstallResult(
    DriverInstallStatus Status,
    string? ReasonCode,
    string? Detail,
    RestorePointOutcome RestorePoint,
    string? FromVersion,
    string? ToVersion = null,
    DriverHistoryEntry? History = null)
{
    /// <summary><c>true</c> for <see cref="DriverInstallStatus.Succeeded"/> and <see cref="DriverInstallStatus.SucceededRebootRequired"/>.</summary>
    public bool Success => Status is DriverInstallStatus.Succeeded or DriverInstallStatus.SucceededRebootRequired;
}

/// <summary>Result of a single download attempt.</summary>
public sealed record DownloadOutcome(bool Success, long Bytes, string? Error);

/// <summary>
/// The trust decision for a staged installer: whether it is trusted, its publisher, its SHA-256 and its size.
/// </summary>
public sealed record InstallerVerdict(bool Trusted, string? Publisher, string Sha256, long Bytes, string? Error);
