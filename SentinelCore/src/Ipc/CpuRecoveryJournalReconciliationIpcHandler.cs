/*
 * Exposes the single command "gameboost.cpu-recovery-reconcile". It ignores the payload, calls the
 * reconciliation service's Reconcile and returns the result as a success response carrying the
 * request id.
 */
using Sentinel.Core.GameMode;

namespace Sentinel.Core.Ipc;

public sealed class CpuRecoveryJournalReconciliationIpcHandler : IIpcCommandHandler
{
    private readonly CpuRecoveryJournalReconciliationService _service;

    public CpuRecoveryJournalReconciliationIpcHandler(CpuRecoveryJournalReconciliationService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command) =>
        string.Equals(command, "gameboost.cpu-recovery-reconcile", StringComparison.Ordinal);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // CanHandle is the only command filter, so any request reaching this line runs Reconcile.
        // Exceptions from the service pass to the caller.
        var result = _service.Reconcile();
        return Task.FromResult(SentinelIpcProtocol.Success(request.RequestId, result));
    }
}
