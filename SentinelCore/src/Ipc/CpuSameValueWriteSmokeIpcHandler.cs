/*
 * Serves the two CPU same-value smoke commands by checking their JSON payload and forwarding them
 * to the injected service. Preview reads a "control" name and turns it into a
 * PerformanceLabCandidateControl, and Execute reads a challenge id and a confirmation string. Any
 * missing or malformed field comes back as an "invalid_payload" failure and does not throw. The
 * service's result is wrapped in a success response. The work runs synchronously and is returned
 * as an already completed task.
 */
namespace Sentinel.Core.Ipc;

public sealed class CpuSameValueWriteSmokeIpcHandler : IIpcCommandHandler
{
    private readonly Sentinel.Core.GameMode.CpuSameValueWriteSmokeService _service;

    public CpuSameValueWriteSmokeIpcHandler(Sentinel.Core.GameMode.CpuSameValueWriteSmokeService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Matching is ordinal, so a command that differs only in case is not claimed by this handler.
    /// </summary>
    public bool CanHandle(string command)
        => string.Equals(command, "gameboost.cpu-same-value.preview", StringComparison.Ordinal)
            || string.Equals(command, "gameboost.cpu-same-value.execute", StringComparison.Ordinal);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only once, before dispatch, because the synchronous work that
        // follows cannot be interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        // The default arm handles any command other than the two exact names and returns a failure
        // response instead of throwing.
        return Task.FromResult(request.Command switch
        {
            "gameboost.cpu-same-value.preview" => Preview(request),
            "gameboost.cpu-same-value.execute" => Execute(request),
            _ => SentinelIpcProtocol.Failure(
                request.RequestId,
                "unknown_cpu_same_value_smoke_command",
                "Commande smoke CPU same-value inconnue : '" + request.Command + "'."),
        });
    }

    private IpcResponse Preview(IpcRequest request)
    {
        if (!TryReadString(request, "control", out string? value, out IpcResponse? error))
        {
            return error!;
        }

        // Enum.TryParse also accepts numeric text such as "7", even when no member has that value.
        // IsDefined rejects those values, and ignoreCase false demands the exact member casing.
        if (!Enum.TryParse(value, ignoreCase: false, out Sentinel.Core.PerformanceLab.PerformanceLabCandidateControl control)
            || !Enum.IsDefined(control))
        {
            return SentinelIpcProtocol.Failure(request.RequestId, "invalid_payload", "Le controle du smoke same-value est invalide.");
        }

        Sentinel.Core.GameMode.CpuSameValueSmokePreview preview = _service.Preview(control);
        return SentinelIpcProtocol.Success(request.RequestId, preview);
    }

    private IpcResponse Execute(IpcRequest request)
    {
        if (!TryReadString(request, "challengeId", out string? challengeId, out IpcResponse? challengeError))
        {
            return challengeError!;
        }

        if (!TryReadString(request, "confirmation", out string? confirmation, out IpcResponse? confirmationError))
        {
            return confirmationError!;
        }

        // Both fields are validated before the service is called, so a request missing either one
        // never reaches Execute.
        Sentinel.Core.GameMode.CpuSameValueSmokeResult result = _service.Execute(challengeId, confirmation);
        return SentinelIpcProtocol.Success(request.RequestId, result);
    }

    /// <summary>
    /// Returns false with error set when the payload is absent, is not an object, lacks the
    /// property, holds a non-string, or holds only whitespace. On success value is trimmed and
    /// error stays null.
    /// </summary>
    private static bool TryReadString(IpcRequest request, string propertyName, out string? value, out IpcResponse? error)
    {
        value = null;
        error = null;
        if (!request.Payload.HasValue
            || request.Payload.Value.ValueKind != System.Text.Json.JsonValueKind.Object
            || !request.Payload.Value.TryGetProperty(propertyName, out System.Text.Json.JsonElement property)
            || property.ValueKind != System.Text.Json.JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString()))
        {
            error = SentinelIpcProtocol.Failure(request.RequestId, "invalid_payload", "Le champ '" + propertyName + "' est obligatoire.");
            return false;
        }

        // The ValueKind check above guarantees a non-null string here. Trimming turns "  abc "
        // into "abc".
        value = property.GetString()!.Trim();
        return true;
    }
}
