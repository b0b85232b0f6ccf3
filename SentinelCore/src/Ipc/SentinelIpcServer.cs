using System.IO.Pipes;

namespace Sentinel.Core.Ipc;

/// <summary>
/// One family of commands served on the Service pipe. RequiresNoActiveGame names the commands the
/// dispatcher refuses while a game session is active.
/// </summary>
public interface IIpcCommandHandler
{
    bool CanHandle(string command);

    Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken);

    bool RequiresNoActiveGame(string command) => false;
}

/// <summary>
/// The Core IPC endpoint: serves the named pipe until cancelled, one framed request and one framed
/// answer per connection, each request handed to the first handler whose CanHandle accepts it.
/// </summary>
public sealed class SentinelIpcServer
{
    private readonly IReadOnlyList<IIpcCommandHandler> _handlers;
    private readonly Func<bool> _gameActive;
    private readonly string _pipeName;

    public SentinelIpcServer(IEnumerable<IIpcCommandHandler> handlers, Func<bool> gameActive, string pipeName = SentinelIpcProtocol.DefaultPipeName)
    {
        _handlers = handlers?.ToArray() ?? throw new ArgumentNullException(nameof(handlers));
        _gameActive = gameActive ?? throw new ArgumentNullException(nameof(gameActive));
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
    }

    public event EventHandler<IpcTransportErrorEventArgs>? TransportError;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var pipe = Listen();
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // The next instance listens before this connection is served, so the pipe never
            // disappears between two clients.
            var connected = pipe;
            pipe = Listen();
            _ = ServeAsync(connected, cancellationToken);
        }
    }

    private NamedPipeServerStream Listen() => new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                var request = await IpcMessageFraming.ReadAsync<IpcRequest>(pipe, cancellationToken).ConfigureAwait(false);
                var response = await DispatchAsync(request, cancellationToken).ConfigureAwait(false);
                await IpcMessageFraming.WriteAsync(pipe, response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Faults of a stopping Service are not reported.
                if (!cancellationToken.IsCancellationRequested)
                    TransportError?.Invoke(this, new IpcTransportErrorEventArgs(exception));
            }
        }
    }

    public async Task<IpcResponse> DispatchAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.ProtocolVersion != SentinelIpcProtocol.Version)
            return SentinelIpcProtocol.Failure(request.RequestId, "unsupported_protocol_version", $"Version IPC non prise en charge : '{request.ProtocolVersion}'.");

        var handler = _handlers.FirstOrDefault(candidate => candidate.CanHandle(request.Command));
        if (handler is null)
            return SentinelIpcProtocol.Failure(request.RequestId, "unknown_command", $"Commande IPC inconnue : '{request.Command}'.");
        if (handler.RequiresNoActiveGame(request.Command) && _gameActive())
            return SentinelIpcProtocol.Failure(request.RequestId, "game_active", "Commande refusée pendant une session de jeu.");

        try
        {
            return await handler.HandleAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return SentinelIpcProtocol.Failure(request.RequestId, "command_failed", exception.GetBaseException().Message);
        }
    }
}
