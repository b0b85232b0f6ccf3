/*
 * Sets an item's enabled state and reports any failure through the error out parameter.
 */
namespace Sentinel.Core.Startup;

public interface IMachineStartupApprovedStore
{
    bool TrySet(StartupItem item, bool enabled, out string error);
}
