using System.Text.Json;
using Sentinel.Core.Drivers;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>
/// Client du canal <c>drivers.*</c> : point de restauration, travaux Windows Update et catalogue
/// (démarrage et suivi), retrait d'un paquet du magasin de pilotes. Un Service injoignable ou qui
/// refuse la demande donne un code de refus au lieu d'une exception.
/// </summary>
public sealed class SentinelDriverAdminClient : IRestorePointClient, IWindowsUpdateInstallClient, ICatalogInstallClient, IDriverPackageClient
{
    /// <summary>Starting or reading a job answers at once.</summary>
    internal static readonly TimeSpan JobTimeout = TimeSpan.FromSeconds(10);

    /// <summary>A restore point and a package removal run before the answer (pnputil alone may take 3 min).</summary>
    internal static readonly TimeSpan ActionTimeout = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly SentinelIpcClient _client;
    private readonly TimeSpan _jobTimeout;
    private readonly TimeSpan _actionTimeout;

    public SentinelDriverAdminClient()
        : this(pipeName: null, jobTimeout: null, actionTimeout: null)
    {
    }

    internal SentinelDriverAdminClient(string? pipeName, TimeSpan? jobTimeout, TimeSpan? actionTimeout)
    {
        _client = new SentinelIpcClient(pipeName ?? SentinelIpcProtocol.DefaultPipeName);
        _jobTimeout = jobTimeout ?? JobTimeout;
        _actionTimeout = actionTimeout ?? ActionTimeout;
    }

    public async Task<RestorePointOutcome> CreateAsync(string description, CancellationToken cancellationToken)
    {
        var (result, refusal) = await SendAsync<DriverRestorePointIpcResult>(
            "drivers.restore-point", new { description }, _actionTimeout, cancellationToken).ConfigureAwait(false);
        if (result is null)
            return new RestorePointOutcome(
                refusal == DriverInstallCodes.ServiceUnavailable ? RestorePointStatus.Unavailable : RestorePointStatus.Failed, null, refusal);
        return new RestorePointOutcome(
            Enum.TryParse<RestorePointStatus>(result.Status, out var status) ? status : RestorePointStatus.Failed, result.Name, result.Reason);
    }

    public async Task<(string? JobId, string? Refusal)> StartAsync(Identifier<string> updateId, CancellationToken cancellationToken) =>
        Started(await SendAsync<DriverJobStartIpcResult>(
            "drivers.wu-install-start", new { updateIds = new[] { updateId.Value } }, _jobTimeout, cancellationToken).ConfigureAwait(false));

    public async Task<(string? JobId, string? Refusal)> StartCatalogAsync(string updateId, string hardwareId, CancellationToken cancellationToken) =>
        Started(await SendAsync<DriverJobStartIpcResult>(
            "drivers.catalog-install-start", new { updateId, hardwareId }, _jobTimeout, cancellationToken).ConfigureAwait(false));

    /// <summary>The job's state; null when the Service cannot be reached or knows no such job.</summary>
    public async Task<WindowsUpdateJobState?> GetStatusAsync(string jobId, CancellationToken cancellationToken) =>
        (await SendAsync<DriverJobStatusIpcResult>("drivers.wu-install-status", new { jobId }, _jobTimeout, cancellationToken)
            .ConfigureAwait(false)).Result?.State;

    public async Task<(bool Removed, string? Detail)> RemovePackageAsync(string publishedName, string originalName, string version, CancellationToken cancellationToken)
    {
        var (result, refusal) = await SendAsync<DriverPackageRemoveIpcResult>(
            "drivers.package-remove", new { publishedName, originalName, version }, _actionTimeout, cancellationToken).ConfigureAwait(false);
        return result is null ? (false, refusal) : (result.Succeeded, result.ErrorCode ?? result.Detail);
    }

    private static (string? JobId, string? Refusal) Started((DriverJobStartIpcResult? Result, string? Refusal) answer) =>
        answer.Result is { } started ? (started.JobId, started.ErrorCode) : (null, answer.Refusal);

    /// <summary>
    /// The answer's payload, or no payload and why: "service-unavailable" when the Service does not
    /// answer in time or drops the pipe, else the error code it returned.
    /// </summary>
    private async Task<(T? Result, string? Refusal)> SendAsync<T>(
        string command, object payload, TimeSpan timeout, CancellationToken cancellationToken) where T : class
    {
        IpcResponse response;
        try
        {
            response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, DriverInstallCodes.ServiceUnavailable);
        }
        catch (Exception exception) when (exception is IOException or IpcProtocolException)
        {
            return (null, DriverInstallCodes.ServiceUnavailable);
        }

        return response is { Success: true, Payload: { } body }
            ? (body.Deserialize<T>(JsonOptions), null)
            : (null, response.Error?.Code ?? DriverInstallCodes.ServiceUnavailable);
    }
}
