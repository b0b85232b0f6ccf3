using System.IO.Pipes;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Sends one request to the Sentinel Service over its named pipe and reads the answer. Running out
/// of time (connecting included) surfaces as OperationCanceledException while the caller's token is
/// not cancelled; a pipe closed mid-exchange surfaces as IOException.
/// </summary>
public sealed class SentinelIpcClient
{
    private readonly string _pipeName;

    public SentinelIpcClient(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
    }

    public async Task<IpcResponse> SendAsync(IpcRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(timeout);

        await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
        await IpcMessageFraming.WriteAsync(pipe, request, deadline.Token).ConfigureAwait(false);
        var response = await IpcMessageFraming.ReadAsync<IpcResponse>(pipe, deadline.Token).ConfigureAwait(false);

        // An answer to another request or in another protocol version is never handed back.
        if (response.ProtocolVersion != SentinelIpcProtocol.Version || response.RequestId != request.RequestId)
            throw new IpcProtocolException("Réponse IPC inattendue : version ou identifiant de requête différent.");
        return response;
    }
}
