/*
 * Checks the JSON payloads of five driver commands and forwards them to DriverAdminService,
 * wrapping each outcome in a contract record. Restore point creation and package removal run on
 * the thread pool, and install starts and status queries run inline. Validation problems become
 * "invalid_payload" failures. Any exception except cancellation becomes "drivers_admin_failed"
 * with the innermost message. Text fields are capped at 512 characters, and update ids and job ids
 * at 64.
 */
using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.Ipc;

public sealed class DriverAdminIpcHandler : IIpcCommandHandler
{
    /// <summary>
    /// Applies only to fields read through TryReadText. Update ids and jobId are checked against a
    /// separate limit of 64.
    /// </summary>
    private const int MaximumTextLength = 512;
    private readonly DriverAdminService _service;

    public DriverAdminIpcHandler(DriverAdminService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command)
        => command is "drivers.restore-point" or "drivers.wu-install-start" or "drivers.wu-install-status"
            or "drivers.package-remove"
            or "drivers.catalog-install-start";

    public async Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The default arm serves drivers.package-remove, the only command CanHandle accepts
            // beyond the four named arms.
            return request.Command switch
            {
                "drivers.restore-point" => await HandleRestorePointAsync(request).ConfigureAwait(false),
                "drivers.wu-install-start" => HandleStart(request),
                "drivers.wu-install-status" => HandleStatus(request),
                "drivers.catalog-install-start" => HandleCatalogStart(request),
                _ => await HandleRemoveAsync(request).ConfigureAwait(false),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return SentinelIpcProtocol.Failure(request.RequestId, "drivers_admin_failed", ex.GetBaseException().Message);
        }
    }

    private async Task<IpcResponse> HandleRestorePointAsync(IpcRequest request)
    {
        if (request.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !TryReadText(payload, "description", out string description))
        {
            return Invalid(request, "La demande doit contenir description.");
        }

        // Task.Run moves the blocking service call off the calling thread, so the handler can
        // await it.
        RestorePointOutcome result = await Task.Run(() => _service.CreateRestorePoint(description)).ConfigureAwait(false);
        return SentinelIpcProtocol.Success(request.RequestId, new DriverRestorePointIpcResult(
            result.Status.ToString(),
            result.Name,
            result.Reason));
    }

    private IpcResponse HandleStart(IpcRequest request)
    {
        // The array must hold 1 to 5 entries. For example, 6 ids or an empty array are rejected
        // before any element is read.
        if (request.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !payload.TryGetProperty("updateIds", out JsonElement ids)
            || ids.ValueKind != JsonValueKind.Array
            || ids.GetArrayLength() > 5
            || ids.GetArrayLength() == 0)
        {
            return Invalid(request, "La demande doit contenir updateIds (1 à " + 5 + " identifiants).");
        }

        var updateIds = new List<string>();
        foreach (JsonElement id in ids.EnumerateArray())
        {
            // A single non-string element or one longer than 64 characters rejects the whole
            // request, so the service never receives a partial list.
            if (id.ValueKind != JsonValueKind.String || (id.GetString()?.Length ?? int.MaxValue) > 64)
            {
                return Invalid(request, "Chaque identifiant doit être un texte court.");
            }

            updateIds.Add(id.GetString()!);
        }

        (string jobId, string errorCode) result = _service.StartWindowsUpdateInstall(updateIds);
        return SentinelIpcProtocol.Success(request.RequestId, new DriverJobStartIpcResult(result.jobId, result.errorCode));
    }

    private IpcResponse HandleCatalogStart(IpcRequest request)
    {
        if (request.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !TryReadText(payload, "updateId", out string updateId)
            || !TryReadText(payload, "hardwareId", out string hardwareId))
        {
            return Invalid(request, "La demande doit contenir updateId et hardwareId.");
        }

        (string jobId, string errorCode) result = _service.StartCatalogInstall(updateId, hardwareId);
        return SentinelIpcProtocol.Success(request.RequestId, new DriverJobStartIpcResult(result.jobId, result.errorCode));
    }

    private IpcResponse HandleStatus(IpcRequest request)
    {
        string? jobId = null;
        // jobId is optional: with no object payload or no jobId property, null is passed to
        // GetJob. A property that is present but JSON null fails the string check below.
        if (request.Payload is { ValueKind: JsonValueKind.Object } payload
            && payload.TryGetProperty("jobId", out JsonElement value))
        {
            if (value.ValueKind != JsonValueKind.String || (value.GetString()?.Length ?? int.MaxValue) > 64)
            {
                return Invalid(request, "jobId doit être un texte court.");
            }

            jobId = value.GetString();
        }

        WindowsUpdateJobState result = _service.GetJob(jobId);
        return SentinelIpcProtocol.Success(request.RequestId, new DriverJobStatusIpcResult(result));
    }

    private async Task<IpcResponse> HandleRemoveAsync(IpcRequest request)
    {
        if (request.Payload is not { ValueKind: JsonValueKind.Object } payload
            || !TryReadText(payload, "publishedName", out string publishedName)
            || !TryReadText(payload, "originalName", out string originalName)
            || !TryReadText(payload, "version", out string version))
        {
            return Invalid(request, "La demande doit contenir publishedName, originalName et version.");
        }

        // Like the restore point call, removal runs through Task.Run so the blocking service call
        // is awaited rather than run inline.
        PackageRemovalOutcome result = await Task.Run(() => _service.RemovePackage(publishedName, originalName, version))
            .ConfigureAwait(false);
        return SentinelIpcProtocol.Success(request.RequestId, new DriverPackageRemoveIpcResult(
            result.Succeeded,
            result.ErrorCode,
            result.Detail));
    }

    private static IpcResponse Invalid(IpcRequest request, string message)
        => SentinelIpcProtocol.Failure(request.RequestId, "invalid_payload", message);

    /// <summary>
    /// Unlike the smoke handler's reader, this does not trim: " x " is passed as is, while
    /// whitespace-only text is rejected. The 512 limit counts UTF-16 characters. On false, value is
    /// null and callers do not use it.
    /// </summary>
    private static bool TryReadText(JsonElement payload, string name, out string value)
    {
        value = null!;
        if (!payload.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string text = element.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumTextLength)
        {
            return false;
        }

        value = text;
        return true;
    }
}
