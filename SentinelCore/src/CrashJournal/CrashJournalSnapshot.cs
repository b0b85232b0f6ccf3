/*
 * Result of a journal operation: records, scan time, new-record count and optional warning.
 */
namespace Sentinel.Core.CrashJournal
{
    public sealed record CrashJournalSnapshot(
        IReadOnlyList<UnexpectedShutdownRecord> Records,
        DateTime LastScanUtc,
        int NewRecords,
        string? Warning);
}
