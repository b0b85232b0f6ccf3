namespace Sentinel.Core.Services;

/// <summary>
/// Why the fan service could not answer: no answer in time, or the pipe closed mid-request.
/// </summary>
public enum FanServiceFailure
{
    Timeout,
    Disconnected
}
