/*
 * Turns GPU progression IPC commands into calls on one engine, in the same shape as the
 * auto-calibration handler. Name checks use the exact command, HandleAsync switches on it, and one
 * method per command validates payload fields in order. Each method returns either the first error
 * or the engine result wrapped as a success. Preview also parses a control name into
 * PerformanceLabCandidateControl and reads one duration under a fixed field name.
 */
using System.Text.Json;
using System;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Adapte le protocole JSON de l'interface en appels directs vers le moteur GPU.
/// </summary>
public sealed class PerformanceLabGpuProgressionIpcHandler : IIpcCommandHandler
{
    private readonly PerformanceLabGpuProgressionEngine _engine;

    public PerformanceLabGpuProgressionIpcHandler(PerformanceLabGpuProgressionEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public bool CanHandle(string command)
    {
        // There are four commands here; unlike auto-calibration, there is no promote step.
        return command is "performance-lab.gpu-progression.preview"
            or "performance-lab.gpu-progression.start"
            or "performance-lab.gpu-progression.poll"
            or "performance-lab.gpu-progression.cancel";
    }

    /// <summary>
    /// Le démarrage peut produire des écritures CCD et des tests isolés. Il partage
    /// la même barrière atomique que la calibration générale pour éviter qu'un jeu
    /// détecté entre les deux instructions reçoive un état GPU expérimental.
    /// </summary>
    public bool RequiresNoActiveGame(string command)
    {
        // Only start is gated. Preview, poll and cancel return false.
        return string.Equals(command, "performance-lab.gpu-progression.start", StringComparison.Ordinal);
    }

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once, before dispatch. The synchronous engine calls are not
        // given the token.
        cancellationToken.ThrowIfCancellationRequested();

        IpcResponse response = request.Command switch
        {
            "performance-lab.gpu-progression.preview" => Preview(request),
            "performance-lab.gpu-progression.start" => Start(request),
            "performance-lab.gpu-progression.poll" => Poll(request),
            "performance-lab.gpu-progression.cancel" => Cancel(request),
            _ => SentinelIpcProtocol.Failure(
                request.RequestId,
                "unknown_performance_lab_gpu_progression_command",
                $"Commande de progression GPU inconnue : '{request.Command}'.")
        };

        return Task.FromResult(response);
    }

    private IpcResponse Preview(IpcRequest request)
    {
        if (!TryReadString(request, "baselineSessionId", out string baselineId, out IpcResponse? error))
        {
            return error!;
        }

        if (!TryReadString(request, "control", out string controlText, out error))
        {
            return error!;
        }

        // With ignoreCase false, the text must match a member name exactly. TryParse also accepts
        // numeric text such as "7" and comma-joined names, which can yield values matching no
        // member. IsDefined rejects those.
        if (!Enum.TryParse(controlText, ignoreCase: false, out PerformanceLabCandidateControl control)
            || !Enum.IsDefined(control))
        {
            return SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                "Le controle de progression GPU est invalide.");
        }

        // The duration is read last, so a bad control is reported before a bad duration.
        if (!TryReadDuration(request, out TimeSpan minimumObservation, out error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(
            request.RequestId,
            _engine.PreviewProgression(baselineId, control, minimumObservation));
    }

    private IpcResponse Start(IpcRequest request)
    {
        if (!TryReadString(request, "challengeId", out string challengeId, out IpcResponse? error))
        {
            return error!;
        }

        if (!TryReadString(request, "confirmation", out string confirmation, out error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(request.RequestId, _engine.StartProgression(challengeId, confirmation));
    }

    private IpcResponse Poll(IpcRequest request)
    {
        if (!TryReadString(request, "progressionId", out string progressionId, out IpcResponse? error))
        {
            return error!;
        }

        // An absent, null, non-string or blank name reaches PollProgression as null. Any other
        // text is passed on trimmed.
        string? launchedExecutable = TryReadOptionalString(request, "workloadExecutableName");

        return SentinelIpcProtocol.Success(
            request.RequestId,
            _engine.PollProgression(progressionId, launchedExecutable));
    }

    private IpcResponse Cancel(IpcRequest request)
    {
        // Cancel and Poll both key on progressionId, not on the challengeId used by Start.
        if (!TryReadString(request, "progressionId", out string progressionId, out IpcResponse? error))
        {
            return error!;
        }

        return SentinelIpcProtocol.Success(request.RequestId, _engine.CancelProgression(progressionId));
    }

    /// <summary>
    /// Unlike the auto-calibration version, the property name is fixed to
    /// minimumObservationSeconds. A value of 90 gives a 90-second TimeSpan. Zero, negative numbers
    /// and values beyond TimeSpan range such as 1e12 give invalid_payload.
    /// </summary>
    private static bool TryReadDuration(IpcRequest request, out TimeSpan duration, out IpcResponse? error)
    {
        duration = TimeSpan.Zero;
        error = null;

        if (!request.Payload.HasValue
            || request.Payload.Value.ValueKind != JsonValueKind.Object
            || !request.Payload.Value.TryGetProperty("minimumObservationSeconds", out JsonElement property)
            || !property.TryGetDouble(out double seconds)
            || !double.IsFinite(seconds)
            || seconds <= 0d)
        {
            error = SentinelIpcProtocol.Failure(
                request.RequestId,
                "invalid_payload",
                "minimumObservationSeconds doit etre un nombre fini strictement positif.");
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
                "minimumObservationSeconds depasse la plage TimeSpan.");
            return false;
        }
    }

    private static bool TryReadString(
        IpcRequest request,
        string propertyName,
        out string value,
        out IpcResponse? error)
    {
        // The value is left null on failure and is read only after a true return.
        value = null!;
        error = null;

        // Every failure cause, from a missing payload to a blank string, produces the same
        // "obligatoire" message naming the field.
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

        // Trimming follows the whitespace check, so the value is never empty.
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

        // A non-string value is treated as absent rather than reported.
        if (property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? text = property.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
