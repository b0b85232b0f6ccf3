/*
 * Gives the results of removing a startup entry, including a need for administrator rights.
 */
namespace Sentinel.Core.Startup;

public enum StartupRemovalStatus
{
    Removed,
    Blocked,
    NotFound,
    SourceChanged,
    RequiresAdministrator,
    Unsupported,
    Failed
}
