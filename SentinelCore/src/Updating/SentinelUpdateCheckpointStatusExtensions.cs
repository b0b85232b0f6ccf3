/*
 * Marks Success, RolledBack and Failed as terminal update states, which the bootstrapper engine
 * returns as-is instead of running or recovering.
 */
namespace Sentinel.Core.Updating;

public static class SentinelUpdateCheckpointStatusExtensions
{
    public static bool IsTerminal(this SentinelUpdateCheckpointStatus status)
    {
        return status is SentinelUpdateCheckpointStatus.Success
            or SentinelUpdateCheckpointStatus.RolledBack
            or SentinelUpdateCheckpointStatus.Failed;
    }
}
