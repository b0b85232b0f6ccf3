/*
 * Gives the status of a startup write and declares an executor that enables or disables items.
 */
namespace Sentinel.Core.Startup;

public enum StartupActionStatus { Succeeded, Blocked, NotFound, Failed }

public interface IStartupAdminExecutor
{
    StartupActionResult SetEnabled(StartupItem item, bool enabled);
}
