namespace Sentinel.Core.Maintenance;

/// <summary>
/// One failure per scanned location, kept as text.
/// </summary>
public sealed record MaintenanceScanError(string Location, string Error);

public sealed record MaintenanceTargetSnapshot(
    MaintenanceCategory Category,
    string DisplayName,
    string Location,
    long ReclaimableBytes,
    int FileCount,
    int DirectoryCount,
    bool IsAvailable,
    IReadOnlyList<MaintenanceScanError> Errors)
{
    /// <summary>
    /// A target with any scan error cannot be cleaned, even if available and reclaimable bytes
    /// exceed zero.
    /// </summary>
    public bool CanClean => IsAvailable && Errors.Count == 0;
}

/// <summary>
/// What an aged clean would remove: per target, the entries older than the cut-off; newer files
/// are only counted.
/// </summary>
public sealed record MaintenanceAgedScanResult(
    DateTime Timestamp,
    IReadOnlyList<MaintenanceTargetSnapshot> Targets,
    int KeptRecentFiles);
