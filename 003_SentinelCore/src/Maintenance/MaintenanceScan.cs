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
