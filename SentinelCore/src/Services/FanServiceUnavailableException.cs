/*
 * Exception that pairs a message and an optional inner exception with a FanServiceFailure value,
 * exposed read-only through Failure.
 */
using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

public sealed class FanServiceUnavailableException : Exception
{
    public FanServiceUnavailableException(FanServiceFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public FanServiceFailure Failure { get; }
}
