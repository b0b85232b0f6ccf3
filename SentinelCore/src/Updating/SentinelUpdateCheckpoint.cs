namespace Sentinel.Core.Updating;

/// <summary>
/// Everything the elevated bootstrapper needs to apply, resume or undo one update: the verified
/// package, the service to stop, the folders to replace and where their backups go.
/// </summary>
public sealed record SentinelUpdateCheckpoint(
    SentinelUpdateCheckpointStatus Status,
    string FromVersion,
    string ToAppVersion,
    string PackagePath,
    long PackageSizeBytes,
    string PackageSha256,
    string ServiceName,
    string AppInstallDir,
    string ServiceInstallDir,
    string BackupAppDir,
    string BackupServiceDir,
    string AppExeName,
    string? Error = null)
{
    /// <summary>The same update at another stage; the error is replaced, so a later stage clears it.</summary>
    public SentinelUpdateCheckpoint WithStatus(SentinelUpdateCheckpointStatus status, string? error = null) =>
        this with { Status = status, Error = error };
}
