/*
 * Reads and edits the service's crash journal through IPC commands, each returning a
 * CrashJournalIpcResult. GetAsync, DeleteAsync and ClearAsync build crashes.get-journal or
 * crashes.delete requests and share SendAsync, which does not pick a timeout itself but receives
 * one from its caller. A rescan gets the longer 60-second budget, while plain reads, single
 * deletions and clears use 5 seconds. Timeouts and pipe failures become
 * CrashJournalServiceUnavailableException, and refusals or missing payloads become
 * InvalidOperationException.
 */
using System.IO;
using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>Le Service Sentinel ne peut pas lire le journal des arrets.</summary>
public sealed class CrashJournalServiceUnavailableException : Exception
{
    public CrashJournalServiceUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Client du canal <c>crashes.*</c> : lecture, rescannement, suppression ou
/// vidage du journal des arrets. Le rescannement porte un delai specifique.
/// </summary>
public sealed class SentinelCrashJournalClient
{
    internal static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A rescan asks the service to walk the journal again before reading it, so it gets twelve
    /// times the read budget.
    /// </summary>
    internal static readonly TimeSpan RescanTimeout = TimeSpan.FromSeconds(60);

    private readonly SentinelIpcClient _client;
    private readonly TimeSpan _readTimeout;
    private readonly TimeSpan _rescanTimeout;

    public SentinelCrashJournalClient()
        : this(pipeName: null, readTimeout: null, rescanTimeout: null)
    {
    }

    /// <summary>
    /// Each null argument falls back to its own default independently; for example, passing only a
    /// 2-second readTimeout leaves rescans at 60 seconds.
    /// </summary>
    internal SentinelCrashJournalClient(string? pipeName, TimeSpan? readTimeout, TimeSpan? rescanTimeout)
    {
        _client = new SentinelIpcClient(pipeName ?? "EldeVo.Sentinel.v1");
        _readTimeout = readTimeout ?? ReadTimeout;
        _rescanTimeout = rescanTimeout ?? RescanTimeout;
    }

    /// <summary>
    /// Journal chronologique des arrets. <paramref name="rescan"/> force un
    /// nouveau parcours avant la lecture.
    /// </summary>
    public Task<CrashJournalIpcResult> GetAsync(bool rescan = false, CancellationToken cancellationToken = default) =>
        SendAsync(
            SentinelIpcProtocol.CreateRequest("crashes.get-journal", new { Rescan = rescan }),
            rescan ? _rescanTimeout : _readTimeout,
            cancellationToken);

    /// <summary>Retire une empreinte precise du journal.</summary>
    public Task<CrashJournalIpcResult> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids are rejected here, before any request is built or sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // Deletion and clearing share the crashes.delete command: this payload carries an Id for a
        // single entry, while ClearAsync sends All = true instead.
        return SendAsync(
            SentinelIpcProtocol.CreateRequest("crashes.delete", new { Id = id }),
            _readTimeout,
            cancellationToken);
    }

    /// <summary>Efface l'historique des empreintes d'arret.</summary>
    public Task<CrashJournalIpcResult> ClearAsync(CancellationToken cancellationToken = default) =>
        SendAsync(
            SentinelIpcProtocol.CreateRequest("crashes.delete", new { All = true }),
            _readTimeout,
            cancellationToken);

    private async Task<CrashJournalIpcResult> SendAsync(
        IpcRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        IpcResponse response;
        try
        {
            response = await _client.SendAsync(request, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not request is read as a timeout; a cancellation
            // the caller requested propagates as OperationCanceledException.
            throw new CrashJournalServiceUnavailableException("Le Service Sentinel n'a pas repondu a temps.", exception);
        }
        catch (IOException exception)
        {
            throw new CrashJournalServiceUnavailableException(
                "Le Service Sentinel s'est arrete pendant la lecture.", exception);
        }

        if (!response.Success)
        {
            throw new InvalidOperationException(
                response.Error?.Message ?? "Le service a refuse la lecture du journal des arrets.");
        }

        if (response.Payload is null)
        {
            throw new InvalidOperationException("Le service n'a retourne aucune donnee pour le journal des arrets.");
        }

        // Unlike the automation and health clients, this call uses default serializer options, so
        // payload property names must match the result type's casing exactly.
        return JsonSerializer.Deserialize<CrashJournalIpcResult>(response.Payload.Value)
            ?? throw new InvalidOperationException("La reponse du service pour le journal des arrets est vide.");
    }
}
