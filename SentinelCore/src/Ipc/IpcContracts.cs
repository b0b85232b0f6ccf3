/*
 * Defines the request and response records exchanged over the local IPC channel, plus the error
 * record carried by failed responses, an exception for malformed messages, and event arguments
 * wrapping a transport exception. Payloads stay as raw JsonElement values, so each command handler
 * reads its own fields.
 */
using System.Text.Json;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Requête logique CerbeRyth, indépendante du transport local utilisé.
/// </summary>
public sealed record IpcRequest(
    string ProtocolVersion,
    string RequestId,
    string Command,
    JsonElement? Payload);

/// <summary>
/// Réponse structurée retournée au client IPC.
/// </summary>
public sealed record IpcResponse(
    string ProtocolVersion,
    string RequestId,
    bool Success,
    JsonElement? Payload,
    IpcError? Error);

public sealed record IpcError(string Code, string Message);

public sealed class IpcProtocolException : Exception
{
    public IpcProtocolException(string message)
        : base(message)
    {
    }

    public IpcProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class IpcTransportErrorEventArgs : EventArgs
{
    public IpcTransportErrorEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
