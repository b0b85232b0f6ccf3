/*
 * Exposes the CPU changed-value write smoke test over IPC as a preview command and an execute
 * command backed by one service. Preview parses the "control" field into a named
 * PerformanceLabCandidateControl member. Execute forwards trimmed "challengeId" and "confirmation"
 * strings. Field reads share TryReadString, which produces an invalid_payload failure for anything
 * other than a non-blank JSON string property, so the service is only called with usable input.
 */
using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.Ipc;

public sealed class CpuChangedValueWriteSmokeIpcHandler : IIpcCommandHandler
{
    private readonly CpuChangedValueWriteSmokeService _service;

    public CpuChangedValueWriteSmokeIpcHandler(CpuChangedValueWriteSmokeService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive; only these two exact command strings are accepted.
    /// </summary>
    public bool CanHandle(string command) =>
        string.Equals(command, "gameboost.cpu-changed-value.preview", StringComparison.Ordinal) ||
        string.Equals(command, "gameboost.cpu-changed-value.execute", StringComparison.Ordinal);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The default arm answers a command outside the two supported ones with a dedicated
        // failure code rather than an exception.
        var response = request.Command switch
        {
            "gameboost.cpu-changed-value.preview" => Preview(request),
            "gameboost.cpu-changed-value.execute" => Execute(request),
            _ => SentinelIpcProtocol.Failure(
                request.RequestId,
                "unknown_cpu_changed_value_smoke_command",
                $"Commande smoke CPU changed-value inconnue : '{request.Command}'.")
        };

        // No awaiting takes place, so the response goes back in a completed task.
        return Task.FromResult(response);
    }

    private IpcResponse Preview(IpcRequest request)
    {
        if (!TryReadString(request, "control", out var rawControl, out var error))
            return error!;

        // Numeric strings parse successfully into any integer value, so IsDefined is needed to
        // keep undeclared values such as "999" out of the service.
        if (!Enum.TryParse<PerformanceLabCandidateControl>(rawControl, ignoreCase: false, out var control) ||
            !Enum.IsDefined(control))
        {
            return SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                "Le controle du smoke changed-value est invalide.");
        }

        var preview = _service.Preview(control);
        return SentinelIpcProtocol.Success(request.RequestId, preview);
    }

    private IpcResponse Execute(IpcRequest request)
    {
        // Challenge id is validated before confirmation, so a request missing both reports only
        // the challengeId field.
        if (!TryReadString(request, "challengeId", out var challengeId, out var challengeError))
            return challengeError!;
        if (!TryReadString(request, "confirmation", out var confirmation, out var confirmationError))
            return confirmationError!;

        // Both strings are non-null and trimmed here because each TryReadString call succeeded.
        var result = _service.Execute(challengeId!, confirmation!);
        return SentinelIpcProtocol.Success(request.RequestId, result);
    }

    private static bool TryReadString(
        IpcRequest request,
        string propertyName,
        out string? value,
        out IpcResponse? error)
    {
        value = null;
        error = null;

        // A payload that is an array or a string, or a property holding a number, fails the same
        // way as a missing field, with one message naming the field.
        if (!request.Payload.HasValue ||
            request.Payload.Value.ValueKind != JsonValueKind.Object ||
            !request.Payload.Value.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(property.GetString()))
        {
            error = SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                $"Le champ '{propertyName}' est obligatoire.");
            return false;
        }

        // Trimming means values that differ only in surrounding spaces reach the service as the
        // same string.
        value = property.GetString()!.Trim();
        return true;
    }
}
