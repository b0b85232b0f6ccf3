/*
 * Sends automation rule requests to the Sentinel service over the IPC pipe and turns the replies
 * into typed results. GetStateAsync and SetAsync each build a command with its payload and pass it
 * to SendAsync. SendAsync sends the request with the per-instance timeout, maps timeouts and pipe
 * failures to AutomationServiceUnavailableException, and deserializes the payload
 * case-insensitively. Refused replies, missing payloads and null bodies raise
 * InvalidOperationException instead, so callers can tell an unreachable service from one that
 * answered with an error.
 */
using System.IO;
using System.Text.Json;
using Sentinel.Core.Automation;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>Le Service Sentinel ne peut pas evaluer les regles d'automatisation.</summary>
public sealed class AutomationServiceUnavailableException : Exception
{
    public AutomationServiceUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Client du canal de publication des regles d'automatisation :
/// <c>automation.set</c> publie l'ensemble au Service et <c>automation.get</c>
/// retourne l'etat effectif.
/// </summary>
public sealed class SentinelAutomationClient
{
    /// <summary>
    /// Default wait of 5 seconds per request, used whenever the internal constructor receives a
    /// null timeout.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly SentinelIpcClient _client;
    private readonly TimeSpan _timeout;

    public SentinelAutomationClient()
        : this(pipeName: null, timeout: null)
    {
    }

    internal SentinelAutomationClient(string? pipeName, TimeSpan? timeout)
    {
        // A null pipe name falls back to the same fixed pipe name the other Sentinel clients in
        // this namespace use.
        _client = new SentinelIpcClient(pipeName ?? "EldeVo.Sentinel.v1");
        _timeout = timeout ?? Timeout;
    }

    public Task<AutomationState> GetStateAsync(CancellationToken cancellationToken = default) =>
        SendAsync<AutomationState>("automation.get", new { }, cancellationToken);

    public Task<AutomationSetResult> SetAsync(
        AutomationRuleSet rules,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rules);
        return SendAsync<AutomationSetResult>("automation.set", rules, cancellationToken);
    }

    private async Task<T> SendAsync<T>(
        string command,
        object payload,
        CancellationToken cancellationToken) where T : class
    {
        var request = SentinelIpcProtocol.CreateRequest(command, payload);
        IpcResponse response;
        try
        {
            response = await _client.SendAsync(request, _timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller's token did not request is treated as the timeout
            // expiring; a cancellation the caller requested passes through unchanged as
            // OperationCanceledException.
            throw new AutomationServiceUnavailableException(
                "Le Service Sentinel n'a pas repondu a temps.", exception);
        }
        catch (IOException exception)
        {
            throw new AutomationServiceUnavailableException(
                "Le Service Sentinel s'est arrete pendant la demande.", exception);
        }

        if (!response.Success)
        {
            throw new InvalidOperationException(
                response.Error?.Message ?? "Le service a refuse la demande des regles d'automatisation.");
        }

        if (response.Payload is null)
        {
            throw new InvalidOperationException(
                "Le service n'a retourne aucune donnee pour les regles d'automatisation.");
        }

        // Deserialize yields null when the payload is the JSON literal null, and that case is
        // reported as an empty reply.
        return JsonSerializer.Deserialize<T>(response.Payload.Value, JsonOptions)
            ?? throw new InvalidOperationException(
                "La reponse du service pour les regles d'automatisation est vide.");
    }
}
