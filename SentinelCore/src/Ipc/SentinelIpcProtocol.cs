using Sentinel.Core.Runtime;
using System.Text.Json;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Describes the versioned JSON request/response contract used by Sentinel IPC.
/// </summary>
public static class SentinelIpcProtocol
{
    /// <summary>
    /// Public contract version understood by the Core IPC endpoint.
    /// </summary>
    public const string Version = "1";

    /// <summary>
    /// Default IPC pipe name.
    /// </summary>
    public const string DefaultPipeName = "EldeVo.Sentinel.v1";

    public static IpcRequest CreateRequest<T>(string command, T payload, string? requestId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        return new IpcRequest(
            Version,
            requestId ?? Guid.NewGuid().ToString("N"),
            command.Trim(),
            JsonSerializer.SerializeToElement(payload));
    }

    public static IpcResponse Success<T>(string requestId, T payload)
    {
        // Success responses always carry a payload and a null error; failures carry the reverse.
        return new IpcResponse(Version, requestId, true, JsonSerializer.SerializeToElement(payload), null);
    }

    public static IpcResponse Failure(string requestId, string code, string message)
    {
        return new IpcResponse(Version, requestId, false, null, new IpcError(code, message));
    }
}
