/*
 * Routes two IPC commands for the controlled game-boost write test to one service. The preview
 * command turns the payload's "control" string into a PerformanceLabCandidateControl. The execute
 * command passes the "challengeId" and "confirmation" strings through unchanged. Each field is
 * read with TryReadString, which turns a missing, non-string or blank field into an
 * invalid_payload failure before the service is called. Service results are wrapped as success
 * responses under the request id, and the handler keeps no state besides the service reference.
 */
using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.Ipc;

public sealed class ControlledGameBoostWriteIpcHandler : IIpcCommandHandler
{
    private readonly ControlledGameBoostWriteTestService _service;

    public ControlledGameBoostWriteIpcHandler(ControlledGameBoostWriteTestService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Ordinal comparison means a command must match exactly, case included, so a differently cased
    /// name is not claimed by this handler.
    /// </summary>
    public bool CanHandle(string command) =>
        string.Equals(command, "gameboost.controlled.preview", StringComparison.Ordinal) ||
        string.Equals(command, "gameboost.controlled.execute", StringComparison.Ordinal);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The fallback arm is reached only when HandleAsync gets a command that CanHandle would
        // have refused; it returns a failure response instead of throwing.
        var response = request.Command switch
        {
            "gameboost.controlled.preview" => Preview(request),
            "gameboost.controlled.execute" => Execute(request),
            _ => SentinelIpcProtocol.Failure(request.RequestId, "unknown_controlled_gameboost_command", $"Commande GameBoost controlee inconnue : '{request.Command}'.")
        };

        // All work here is synchronous, so the response is returned as an already completed task.
        return Task.FromResult(response);
    }

    private IpcResponse Preview(IpcRequest request)
    {
        if (!TryReadString(request, "control", out var rawControl, out var error))
            return error!;

        // Enum.TryParse also accepts numeric text such as "42", which becomes an arbitrary enum
        // value; IsDefined then rejects any number that is not a named member. Names are matched
        // case-sensitively.
        if (!Enum.TryParse<PerformanceLabCandidateControl>(rawControl, ignoreCase: false, out var control) ||
            !Enum.IsDefined(control))
        {
            return SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                "Le controle V1H est invalide.");
        }

        var preview = _service.Preview(control);
        return SentinelIpcProtocol.Success(request.RequestId, preview);
    }

    private IpcResponse Execute(IpcRequest request)
    {
        if (!TryReadString(request, "challengeId", out var challengeId, out var challengeError))
            return challengeError!;

        if (!TryReadString(request, "confirmation", out var confirmation, out var confirmationError))
            return confirmationError!;

        // The null-forgiving operators rely on TryReadString having returned true, which
        // guarantees non-null trimmed strings. Matching the confirmation to the challenge is left
        // to the service.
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

        // The checks run in order and stop at the first that fails: no payload, payload not a JSON
        // object, property absent, property not a string, or text empty or whitespace. For example
        // {"control": "  "} fails only on the last check.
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

        // Surrounding whitespace is trimmed, so " abc " is returned as "abc".
        value = property.GetString()!.Trim();
        return true;
    }
}
