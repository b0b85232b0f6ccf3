/*
 * Serves two commands from one CPU diagnostic service without reading the payload.
 * "gameboost.cpu-live-limits" returns ReadLive's result, and every other command reaching
 * HandleAsync returns Run's result, both as success responses.
 */
using Sentinel.Core.GameMode;

namespace Sentinel.Core.Ipc;

public sealed class CpuPmTableServiceDiagnosticIpcHandler : IIpcCommandHandler
{
    private readonly CpuPmTableServiceDiagnosticService _service;

    public CpuPmTableServiceDiagnosticIpcHandler(CpuPmTableServiceDiagnosticService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command) =>
        string.Equals(command, "gameboost.cpu-pm-table-diagnostic", StringComparison.Ordinal) ||
        string.Equals(command, "gameboost.cpu-live-limits", StringComparison.Ordinal);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Only the live-limits command is tested explicitly. The diagnostic command falls through
        // to Run, which relies on CanHandle having filtered out any other command.
        if (string.Equals(request.Command, "gameboost.cpu-live-limits", StringComparison.Ordinal))
        {
            var live = _service.ReadLive();
            return Task.FromResult(SentinelIpcProtocol.Success(request.RequestId, live));
        }

        var result = _service.Run();
        return Task.FromResult(SentinelIpcProtocol.Success(request.RequestId, result));
    }
}
