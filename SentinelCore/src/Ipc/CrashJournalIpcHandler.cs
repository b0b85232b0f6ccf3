using System.Text.Json;
using Sentinel.Core.CrashJournal;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Serves SentinelCrashJournalClient: "crashes.get-journal" {Rescan} reads the journal, scanning
/// first when asked; "crashes.delete" removes one record {Id} or clears all {All: true}.
/// </summary>
public sealed class CrashJournalIpcHandler : IIpcCommandHandler
{
    private readonly CrashJournalService _service;

    public CrashJournalIpcHandler(CrashJournalService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command) => command is "crashes.get-journal" or "crashes.delete";

    public async Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var payload = request.Payload is { ValueKind: JsonValueKind.Object } value ? value : default;
        CrashJournalSnapshot snapshot;
        if (request.Command == "crashes.get-journal")
        {
            // A rescan walks the Windows logs, so it runs off the pipe's thread.
            snapshot = IsTrue(payload, "Rescan") ? await Task.Run(_service.Scan, cancellationToken).ConfigureAwait(false) : _service.Get();
        }
        else if (IsTrue(payload, "All"))
        {
            snapshot = _service.Clear();
        }
        else if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("Id", out var id)
            && id.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(id.GetString()))
        {
            snapshot = _service.Delete(id.GetString()!);
        }
        else
        {
            return SentinelIpcProtocol.Failure(request.RequestId, "invalid_payload", "La demande doit contenir Id ou All.");
        }

        return SentinelIpcProtocol.Success(request.RequestId,
            new CrashJournalIpcResult(snapshot.Records, snapshot.LastScanUtc, snapshot.NewRecords, snapshot.Warning));
    }

    private static bool IsTrue(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
