using System.Text.Json;
using Sentinel.Core.HealthReport;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Serves SentinelHealthReportClient: "health.get-report" {Days} answers HealthReportService's
/// non-blocking response (pending, failed or the report; the free tier gets its shorter period).
/// </summary>
public sealed class HealthReportIpcHandler : IIpcCommandHandler
{
    private readonly HealthReportService _service;

    public HealthReportIpcHandler(HealthReportService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command) => command == "health.get-report";

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        if (request.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !payload.TryGetProperty("Days", out var days) || days.ValueKind != JsonValueKind.Number
            || !days.TryGetInt32(out var requested))
        {
            return Task.FromResult(SentinelIpcProtocol.Failure(request.RequestId, "invalid_payload", "La demande doit contenir Days."));
        }

        return Task.FromResult(SentinelIpcProtocol.Success(request.RequestId, _service.Request(requested)));
    }
}
