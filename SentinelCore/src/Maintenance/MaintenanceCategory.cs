/*
 * Names the kinds of location a maintenance clean can target.
 */
namespace Sentinel.Core.Maintenance;

public enum MaintenanceCategory
{
    UserTemporaryFiles,
    WindowsTemporaryFiles,
    SentinelCache,
    RecycleBin,
}
