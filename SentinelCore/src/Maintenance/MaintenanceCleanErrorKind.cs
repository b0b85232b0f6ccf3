namespace Sentinel.Core.Maintenance;

/// <summary>
/// Sorts why removing one cleanup entry failed, for example a file held open by another process.
/// </summary>
public enum MaintenanceCleanErrorKind
{
    InUse,
    AccessDenied,
    DirectoryNotEmpty,
    Other,
    /// <summary>The entry needs rights the service does not hold; an expected skip.</summary>
    Privileged,
    /// <summary>The location is refused by the cleaning policy; an expected skip.</summary>
    PathProtected,
}
