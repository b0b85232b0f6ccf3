/*
 * Starts an executable by path and reports success as a boolean.
 */
namespace Sentinel.Core.Updating;

public interface ISentinelUpdateProcessLauncher
{
    bool TryStart(string exePath);
}
