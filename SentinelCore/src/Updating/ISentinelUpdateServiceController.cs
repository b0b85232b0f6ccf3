/*
 * Queries, stops and starts a named service, with a timeout passed to the stop and start calls.
 */
namespace Sentinel.Core.Updating;

public interface ISentinelUpdateServiceController
{
    bool IsRunning(string serviceName);

    void Stop(string serviceName, TimeSpan timeout);

    void Start(string serviceName, TimeSpan timeout);
}
