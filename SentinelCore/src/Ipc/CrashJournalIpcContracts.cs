using Sentinel.Core.CrashJournal;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Answer of every crashes.* command: the journal snapshot the service read, scanned or edited.
/// </summary>
public sealed record CrashJournalIpcResult(
    IReadOnlyList<UnexpectedShutdownRecord> Records,
    DateTime LastScanUtc,
    int NewRecords,
    string? Warning);
