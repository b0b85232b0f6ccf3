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
}
