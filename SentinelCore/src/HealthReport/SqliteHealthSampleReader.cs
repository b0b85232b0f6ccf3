/*
 * Reads monitoring samples from the SQLite history for the health report's paged summaries,
 * converting each timestamp to UTC so the caller's cursor comparisons use one clock. When the
 * database file is absent at construction, no store is opened and every page comes back empty,
 * which ends the caller's paging loop at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sentinel.Core.History;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.HealthReport;

/// <summary>Read side over the SQLite history.</summary>
public sealed class SqliteHealthSampleReader : IHealthSampleReader
{
    private readonly SqliteHistoryStore? _store;

    public SqliteHealthSampleReader(string? databasePath = null)
    {
        var path = databasePath ?? SqliteHistoryStore.GetDefaultDatabasePath();
        // The check runs only here, so a database file created after construction is never read by
        // this instance.
        if (File.Exists(path))
        {
            _store = new SqliteHistoryStore(path);
        }
    }

    public IReadOnlyList<MonitoringSample> ReadAfter(DateTime afterUtc, DateTime untilUtc, int take)
    {
        if (_store is null)
        {
            return Array.Empty<MonitoringSample>();
        }

        // Timestamps not already marked UTC are converted to UTC.
        return _store.ReadMonitoringSamplesAfter(afterUtc, untilUtc, take)
            .Select(sample => sample with
            {
                Timestamp = sample.Timestamp.Kind == DateTimeKind.Utc
                    ? sample.Timestamp
                    : DateTime.SpecifyKind(sample.Timestamp.ToUniversalTime(), DateTimeKind.Utc),
            })
            .ToArray();
    }

    /// <summary>
    /// With no store this does nothing; otherwise it releases the store this reader opened.
    /// </summary>
    public void Dispose() => _store?.Dispose();
}
