namespace Sentinel.Core.Maintenance;

public sealed record MaintenanceScanResult(
    DateTime Timestamp,
    IReadOnlyList<MaintenanceTargetSnapshot> Targets)
{
    public long ReclaimableBytes => Targets.Sum(target => target.ReclaimableBytes);
    public int FileCount => Targets.Sum(target => target.FileCount);
    /// <summary>
    /// An unavailable target or any recorded error makes the scan incomplete; an empty target list
    /// counts as complete.
    /// </summary>
    public bool IsComplete => Targets.All(target => target.IsAvailable && target.Errors.Count == 0);
}

/// <summary>
/// Kind defaults to Other, which counts as a hard error.
/// </summary>
public sealed record MaintenanceCleanError(
    string Location,
    string Error,
    MaintenanceCleanErrorKind Kind = MaintenanceCleanErrorKind.Other);

public sealed record MaintenanceCleanResult(
    DateTime Timestamp,
    int DeletedFiles,
    int DeletedDirectories,
    long ReclaimedBytes,
    IReadOnlyList<MaintenanceCleanError> Errors)
{
    /// <summary>
    /// Any error, even an expected skip, makes Succeeded false.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;
    public int InUseCount => Errors.Count(error => error.Kind == MaintenanceCleanErrorKind.InUse);

    public int ExpectedSkipCount => Errors.Count(error => error.Kind is
        MaintenanceCleanErrorKind.InUse or
        MaintenanceCleanErrorKind.Privileged or
        MaintenanceCleanErrorKind.PathProtected);

    /// <summary>
    /// Every error that is not InUse, Privileged or PathProtected counts as a hard error, including
    /// the default Other kind.
    /// </summary>
    public int HardErrorCount => Errors.Count - ExpectedSkipCount;
}

/// <summary>
/// Outcome of an aged clean: SkippedItems counts the expected skips (in use, privileged,
/// protected), HardErrorCount every other failure.
/// </summary>
public sealed record MaintenanceAgedCleanResult(
    int DeletedFiles,
    int DeletedDirectories,
    long ReclaimedBytes,
    int KeptRecentFiles,
    int SkippedItems,
    int HardErrorCount);
