/*
 * Turns auto-calibration IPC commands into calls on one engine held for the handler's lifetime.
 * CanHandle and RequiresNoActiveGame answer from the command name alone, and HandleAsync
 * dispatches to one method per command. Each method pulls its fields from the JSON payload and
 * returns the first validation failure as an error response. Otherwise it wraps the engine's
 * result in a success response. All work is synchronous, so the returned task is already complete.
 */
using System.Text.Json;
using System;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Adapte le protocole JSON de l'interface en appels directs vers le moteur d'automatisation.
/// </summary>
public sealed class PerformanceLabAutoCalibrationIpcHandler : IIpcCommandHandler
{
    private readonly PerformanceLabAutoCalibrationEngine _engine;

    public PerformanceLabAutoCalibrationIpcHandler(PerformanceLabAutoCalibrationEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public bool CanHandle(string command)
    {
        // Matching is exact and case-sensitive. These five names are the same set HandleAsync
        // switches on, so a name added here also needs a matching switch arm.
        return command is "performance-lab.auto-calibration.preview"
            or "performance-lab.auto-calibration.start"
            or "performance-lab.auto-calibration.poll"
            or "performance-lab.auto-calibration.cancel"
            or "performance-lab.auto-calibration.promote";
    }

    /// <summary>
    /// Le démarrage réalise seulement des sondes utilisateur et charge temporairement
    /// les workloads. Il doit donc achever son contrôle de processus atomique avant
    /// qu'une session de jeu puisse changer. Cette barrière reste interne au service :
    /// elle ne donne aucun privilège supplémentaire à l'IPC authentifié.
    /// </summary>
    public bool RequiresNoActiveGame(string command)
    {
        return string.Equals(command, "performance-lab.auto-calibration.start", StringComparison.Ordinal);
    }

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only once, before dispatch. The engine calls below receive no
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        IpcResponse response = request.Command switch
        {
            "performance-lab.auto-calibration.preview" => Preview(request),
            "performance-lab.auto-calibration.start" => Start(request),
            "performance-lab.auto-calibration.poll" => Poll(request),
            "performance-lab.auto-calibration.cancel" => Cancel(request),
            "performance-lab.auto-calibration.promote" => Promote(request),
            _ => SentinelIpcProtocol.Failure(
                request.RequestId,
                "unknown_performance_lab_auto_calibration_command",
                $"Commande de calibration automatique inconnue : '{request.Command}'.")
        };

        return Task.FromResult(response);
    }

    private IpcResponse Preview(IpcRequest request)
    {
        // Fields are checked in order and the first failure is returned. A request missing
        // baselineSessionId therefore reports only that field, even if both durations are also
        // bad.
        if (!TryReadString(request, "baselineSessionId", out string baselineId, out IpcResponse? error))
        {
            return error!;
        }

        if (!TryReadDuration(request, "searchStepMinimumObservationSeconds", out TimeSpan searchStep, out error))
        {
            return error!;
        }

        if (!TryReadDuration(request, "finalValidationMinimumObservationSeconds", out TimeSpan finalValidation, out error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(
            request.RequestId,
            _engine.Preview(baselineId, searchStep, finalValidation));
    }

    private IpcResponse Start(IpcRequest request)
    {
        if (!TryReadString(request, "challengeId", out string challengeId, out IpcResponse? error))
        {
            return error!;
        }

        // Both challengeId and confirmation reach the engine trimmed and non-blank. Checking them
        // against each other is left to the engine.
        if (!TryReadString(request, "confirmation", out string confirmation, out error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(request.RequestId, _engine.Start(challengeId, confirmation));
    }

    private IpcResponse Poll(IpcRequest request)
    {
        if (!TryReadString(request, "calibrationId", out string calibrationId, out IpcResponse? error))
        {
            return error!;
        }

        // The executable name is optional: an absent, null, non-string or blank value reaches the
        // engine as null.
        string? launchedExecutable = TryReadOptionalString(request, "workloadExecutableName");

        return SentinelIpcProtocol.Success(
            request.RequestId,
            _engine.Poll(calibrationId, launchedExecutable));
    }

    private IpcResponse Cancel(IpcRequest request)
    {
        if (!TryReadString(request, "calibrationId", out string calibrationId, out IpcResponse? error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(request.RequestId, _engine.Cancel(calibrationId));
    }

    private IpcResponse Promote(IpcRequest request)
    {
        if (!TryReadString(request, "calibrationId", out string calibrationId, out IpcResponse? error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(request.RequestId, _engine.Promote(calibrationId));
    }

    /// <summary>
    /// Accepts only a finite JSON number above zero. A value such as 1e12 passes these checks but
    /// exceeds the roughly 9.2e11 seconds a TimeSpan can hold. FromSeconds then overflows, and the
    /// second error message is returned.
    /// </summary>
    private static bool TryReadDuration(
        IpcRequest request,
        string propertyName,
        out TimeSpan duration,
        out IpcResponse? error)
    {
        duration = TimeSpan.Zero;
        error = null;

        if (!request.Payload.HasValue
            || request.Payload.Value.ValueKind != JsonValueKind.Object
            || !request.Payload.Value.TryGetProperty(propertyName, out JsonElement property)
            || !property.TryGetDouble(out double seconds)
            || !double.IsFinite(seconds)
            || seconds <= 0d)
        {
            error = SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                $"{propertyName} doit etre un nombre fini strictement positif.");
            return false;
        }

        try
        {
            duration = TimeSpan.FromSeconds(seconds);
            return true;
        }
        catch (OverflowException)
        {
            error = SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                $"{propertyName} depasse la plage TimeSpan.");
            return false;
        }
    }

    private static bool TryReadString(
        IpcRequest request,
        string propertyName,
        out string value,
        out IpcResponse? error)
    {
        // The out value is left null on failure, and callers read it only after a true return.
        value = null!;
        error = null;

        // A missing payload, a non-object payload, a missing field, a non-string value and a blank
        // string all produce the same "obligatoire" message naming the field.
        if (!request.Payload.HasValue
            || request.Payload.Value.ValueKind != JsonValueKind.Object
            || !request.Payload.Value.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString()))
        {
            error = SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                $"Le champ '{propertyName}' est obligatoire.");
            return false;
        }

        // Trimming comes after the blank check, so the result is never empty: " abc " becomes
        // "abc".
        value = property.GetString()!.Trim();
        return true;
    }

    private static string? TryReadOptionalString(IpcRequest request, string propertyName)
    {
        if (!request.Payload.HasValue
            || request.Payload.Value.ValueKind != JsonValueKind.Object
            || !request.Payload.Value.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // A value of the wrong type is treated as absent rather than reported, unlike the required
        // fields.
        if (property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? text = property.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
