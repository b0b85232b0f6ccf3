/*
 * Requests a health report covering a given number of days from the Sentinel service over IPC and
 * returns it deserialized. GetAsync sends health.get-report with the Days value and waits up to 10
 * seconds by default. Timeouts and pipe failures are converted into
 * HealthReportServiceUnavailableException, while refusals, missing payloads and a null JSON body
 * raise InvalidOperationException.
 */
using System.IO;
using System.Text.Json;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>Le Service Sentinel ne peut pas produire le rapport de sante.</summary>
public sealed class HealthReportServiceUnavailableException : Exception
{
    public HealthReportServiceUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Client pipe du rapport de sante. Ce client transmet la demande au service
/// et desérialise la reponse.
/// </summary>
public sealed class SentinelHealthReportClient
{
    /// <summary>
    /// Ten seconds, twice the default budget of the automation and crash-journal read requests.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly SentinelIpcClient _client;
    private readonly TimeSpan _timeout;

    public SentinelHealthReportClient()
        : this(pipeName: null, timeout: null)
    {
    }

    internal SentinelHealthReportClient(string? pipeName, TimeSpan? timeout)
    {
        _client = new SentinelIpcClient(pipeName ?? "EldeVo.Sentinel.v1");
        _timeout = timeout ?? Timeout;
    }

    /// <summary>Demande au service un rapport sur la fenetre demandee, en jours.</summary>
    public async Task<HealthReportResponse> GetAsync(int days, CancellationToken cancellationToken = default)
    {
        // days is forwarded without validation, so zero or negative values reach the service
        // exactly as given.
        var request = SentinelIpcProtocol.CreateRequest(
            "health.get-report",
            new { Days = days });
        IpcResponse response;
        try
        {
            response = await _client.SendAsync(request, _timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An OperationCanceledException raised without caller cancellation means the timeout
            // expired, and it is reported as the service not answering in time.
            throw new HealthReportServiceUnavailableException(
                "Le Service Sentinel n'a pas repondu a temps.", exception);
        }
        catch (IOException exception)
        {
            throw new HealthReportServiceUnavailableException(
                "Le Service Sentinel s'est arrete pendant la demande.", exception);
        }

        if (!response.Success)
        {
            throw new InvalidOperationException(
                response.Error?.Message ?? "Le service a refuse la demande du rapport de sante.");
        }

        if (response.Payload is null)
        {
            throw new InvalidOperationException(
                "Le service n'a retourne aucune donnee pour le rapport de sante.");
        }

        // Case-insensitive options let payload property names bind whether they arrive camelCase
        // or PascalCase.
        return JsonSerializer.Deserialize<HealthReportResponse>(response.Payload.Value, JsonOptions)
            ?? throw new InvalidOperationException("La reponse du service pour le rapport de sante est vide.");
    }
}
