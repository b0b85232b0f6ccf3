/*
 * Detects unexpected shutdowns by passing Windows crash evidence, Sentinel monitoring samples and
 * Sentinel activity windows to CrashJournalBuilder, then merging the result into the journal file
 * kept by CrashJournalStore. Each public operation loads the file, derives a new one and saves it
 * inside one lock. Delete and Clear write dismissals into the file, and Scan filters against them,
 * so a removed incident is not added back by a later overlapping scan. The static factories build
 * the sample and activity readers that the constructor takes.
 */
using Sentinel.Core.History;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.CrashJournal
{
    /// <summary>
    /// Scanne les signaux Windows et les combine avec les traces déjà enregistrées par Sentinel.
    /// Un seul arrêt inattendu est créé, même quand plusieurs journaux décrivent le même incident.
    /// </summary>
    public sealed class CrashJournalService
    {
        public static readonly TimeSpan FirstScanLookback = TimeSpan.FromDays(180);
        /// <summary>
        /// A rescan starts this far before the previous scan time. Records read again because of
        /// this overlap are dropped by Id.
        /// </summary>
        public static readonly TimeSpan RescanOverlap = TimeSpan.FromDays(2);
        private readonly IWindowsCrashEventSource _events;
        private readonly Func<DateTime, DateTime, IReadOnlyList<MonitoringSample>> _readSamples;
        private readonly Func<IReadOnlyList<SentinelActivityWindow>> _readActivity;
        private readonly CrashJournalStore _store;
        private readonly Func<DateTime> _utcNow;
        private readonly Action<string>? _log;
        /// <summary>
        /// Serializes load-modify-save, so that concurrent Scan, Delete and Clear calls cannot
        /// overwrite each other's saved file.
        /// </summary>
        private readonly object _sync = new();

        public CrashJournalService(
            IWindowsCrashEventSource events,
            Func<DateTime, DateTime, IReadOnlyList<MonitoringSample>> readSamples,
            Func<IReadOnlyList<SentinelActivityWindow>> readActivity,
            CrashJournalStore store,
            Func<DateTime>? utcNow = null,
            Action<string>? log = null)
        {
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _readSamples = readSamples ?? throw new ArgumentNullException(nameof(readSamples));
            _readActivity = readActivity ?? throw new ArgumentNullException(nameof(readActivity));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _log = log;
        }

        public CrashJournalSnapshot Get()
        {
            lock (_sync)
            {
                var file = _store.Load();
                // Unlike Scan, Get returns every stored record, with no 200 limit.
                return new CrashJournalSnapshot(file.Records, file.LastScanUtc, 0, null);
            }
        }

        public CrashJournalSnapshot Scan()
        {
            lock (_sync)
            {
                var now = _utcNow();
                var file = _store.Load();
                // MinValue means the journal was never scanned. Otherwise the later of the two
                // bounds wins: a last scan 10 days ago gives now minus 12 days, and one 300 days
                // ago gives now minus 180 days.
                var since = file.LastScanUtc == DateTime.MinValue
                    ? now - FirstScanLookback
                    : Max(file.LastScanUtc - RescanOverlap, now - FirstScanLookback);
                WindowsCrashEvidence windows;
                try
                {
                    windows = _events.Read(since, now);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Nothing is saved and LastScanUtc is not advanced, so the next scan reads the
                    // same window again.
                    var warning = $"Lecture des journaux Windows impossible : {error.GetBaseException().Message}";
                    _log?.Invoke($"Journal des arrets : {warning}");
                    return new CrashJournalSnapshot(file.Records, file.LastScanUtc, 0, warning);
                }
                IReadOnlyList<SentinelActivityWindow> activity;
                // Activity read failures of these three types leave the scan running with no
                // activity windows.
                try { activity = _readActivity(); }
                catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException) { activity = Array.Empty<SentinelActivityWindow>(); }
                var detected = CrashJournalBuilder.Build(windows, _readSamples, activity);
                var known = new HashSet<string>(file.Records.Select(static record => record.Id), StringComparer.Ordinal);
                var dismissed = new HashSet<string>(file.DismissedIds ?? Array.Empty<string>(), StringComparer.Ordinal);
                // A record is kept only if its Id is not stored, not dismissed one by one, and not
                // older than the Clear cutoff. For example, after a Clear at 12:00, a restart at
                // 11:59 is skipped.
                var newRecords = detected
                    .Where(record => !known.Contains(record.Id) && !dismissed.Contains(record.Id)
                        && (file.DismissedBeforeUtc is not { } cutoff || record.RestartUtc >= cutoff))
                    .ToArray();
                // The with expression keeps the dismissal fields. Stored and new records are
                // merged newest first.
                var next = file with
                {
                    Version = 1,
                    LastScanUtc = now,
                    Records = file.Records.Concat(newRecords)
                        .OrderByDescending(static record => record.RestartUtc).ToArray()
                };
                if (!_store.Save(next, out var storageWarning))
                {
                    var warning = $"Journal des arrets non enregistre : {storageWarning}";
                    _log?.Invoke(warning);
                    // The merged but unsaved records are returned with the old scan time, so
                    // NewRecords counts records that were not persisted.
                    return new CrashJournalSnapshot(next.Records, file.LastScanUtc, newRecords.Length, warning);
                }
                if (newRecords.Length > 0)
                    _log?.Invoke($"Journal des arrets : {newRecords.Length} arret(s) inattendu(s) ajoute(s).");
                // Only the 200 most recent records are returned here, although all of them were
                // saved.
                return new CrashJournalSnapshot(next.Records.Take(200).ToArray(), now, newRecords.Length, null);
            }
        }

        public CrashJournalSnapshot Delete(string id)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(id);
            lock (_sync)
            {
                var file = _store.Load();
                // An id that matches no stored record returns the current state without saving
                // anything. A matching id is removed and added to DismissedIds.
                var normalized = id.Trim();
                if (file.Records.All(record => !string.Equals(record.Id, normalized, StringComparison.Ordinal)))
                    return new CrashJournalSnapshot(file.Records, file.LastScanUtc, 0, null);
                var next = file with
                {
                    Records = file.Records.Where(record => !string.Equals(record.Id, normalized, StringComparison.Ordinal)).ToArray(),
                    DismissedIds = (file.DismissedIds ?? Array.Empty<string>()).Append(normalized).ToArray()
                };
                return SaveAfterRemoval(file, next);
            }
        }

        public CrashJournalSnapshot Clear()
        {
            lock (_sync)
            {
                var file = _store.Load();
                // The early return happens only when the journal is already empty and a cutoff
                // already exists. Otherwise the cutoff moves to now, so every earlier restart is
                // hidden from later scans.
                if (file.Records.Count == 0 && file.DismissedBeforeUtc is not null)
                    return new CrashJournalSnapshot(Array.Empty<UnexpectedShutdownRecord>(), file.LastScanUtc, 0, null);
                var next = file with { Records = Array.Empty<UnexpectedShutdownRecord>(), DismissedBeforeUtc = _utcNow() };
                return SaveAfterRemoval(file, next);
            }
        }

        private CrashJournalSnapshot SaveAfterRemoval(CrashJournalFile before, CrashJournalFile after)
        {
            if (_store.Save(after, out var warning)) return new CrashJournalSnapshot(after.Records, after.LastScanUtc, 0, null);
            var full = $"Journal des arrets non enregistre : {warning}";
            _log?.Invoke(full);
            // On failure the pre-change state is returned, so the caller sees what is actually
            // stored.
            return new CrashJournalSnapshot(before.Records, before.LastScanUtc, 0, full);
        }

        public static Func<DateTime, DateTime, IReadOnlyList<MonitoringSample>> HistorySamples(string? databasePath = null) => (since, until) =>
        {
            // The database path is resolved on every call. A missing file yields no samples
            // instead of an error.
            var path = databasePath ?? SqliteHistoryStore.GetDefaultDatabasePath();
            if (!File.Exists(path)) return Array.Empty<MonitoringSample>();
            using var store = new SqliteHistoryStore(path);
            return store.GetMonitoringSamples(since, until, 5000).Select(static sample => sample with
            {
                Timestamp = sample.Timestamp.Kind == DateTimeKind.Utc
                    ? sample.Timestamp
                    : DateTime.SpecifyKind(sample.Timestamp.ToUniversalTime(), DateTimeKind.Utc)
            }).ToArray();
        };

        public static Func<IReadOnlyList<SentinelActivityWindow>> PerformanceLabActivity(PerformanceLabStore? store = null)
        {
            var source = store ?? new PerformanceLabStore(null);
            // The store is created once and loaded again on every call. SpecifyKind only relabels
            // the stored times and does not convert them.
            return () => source.Load().Sessions
                .Where(static session => session.HardwareWriteOccurred)
                .Select(static session => new SentinelActivityWindow(
                    DateTime.SpecifyKind(session.CreatedAtUtc, DateTimeKind.Utc),
                    DateTime.SpecifyKind(session.UpdatedAtUtc, DateTimeKind.Utc) + TimeSpan.FromSeconds(90),
                    "Performance Lab"))
                .ToArray();
        }

        /// <summary>
        /// On equal values, the second argument is returned.
        /// </summary>
        private static DateTime Max(DateTime first, DateTime second) => first > second ? first : second;
    }
}
