/*
 * Keeps a monitoring history in one SQLite file: metric samples, alerts, diagnostics, daily
 * temperature peaks, free-form events and maintenance records. All public methods take one lock
 * around the single native connection, check for disposal, then prepare, bind, step and read
 * statements. Timestamps go in as UTC round-trip text so string comparison in SQL follows time
 * order. Samples, alerts and daily peaks are upserts keyed by timestamp, id or day, while
 * diagnostics and events are append-only rows whose new id is returned. The constructor creates
 * the folder and schema, and Dispose closes the connection for good.
 */
using System.Globalization;
using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Hardware.Sensors;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.History;

/// <summary>
/// Owns one native SQLite connection. Call Dispose when done, after which every public method
/// except Dispose throws ObjectDisposedException.
/// </summary>
public sealed class SqliteHistoryStore : IDisposable
{
    /// <summary>
    /// Upper bound, inclusive, accepted by ValidateLimit for every caller-supplied row limit or
    /// point count.
    /// </summary>
    private const int MaximumQueryLimit = 5000;

    /// <summary>
    /// Opened once in the constructor and never replaced. Statements are prepared per call and
    /// disposed before the lock is released.
    /// </summary>
    private readonly NativeSqliteConnection _connection;
    /// <summary>
    /// Serialises all work on _connection and guards _disposed, so insert-then-read-id pairs cannot
    /// interleave with another thread's statements.
    /// </summary>
    private readonly object _sync = new();
    private bool _disposed;

    public SqliteHistoryStore(string? databasePath = null)
    {
        // A relative path is resolved against the current directory, so DatabasePath is always
        // absolute.
        DatabasePath = Path.GetFullPath(
            databasePath ?? GetDefaultDatabasePath());

        string? directory = Path.GetDirectoryName(DatabasePath);
        // GetDirectoryName returns null for a root such as "C:\", so a path naming no file inside
        // a folder is rejected here, before any file is opened.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException(
                "Le chemin SQLite doit contenir un dossier.",
                nameof(databasePath));
        }

        Directory.CreateDirectory(directory);
        // Schema creation runs right after opening, before the object is shared, which is why it
        // takes no lock.
        _connection = new NativeSqliteConnection(DatabasePath);
        InitializeSchema();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Builds the default file path under the per-user local application data folder, inside a
    /// fixed subfolder chain. The constructor creates that chain if missing.
    /// </summary>
    public static string GetDefaultDatabasePath()
    {
        string localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        return Path.Combine(
            localApplicationData,
            "EldeVo",
            "Sentinel",
            "sentinel-history.db");
    }

    /// <summary>
    /// Upserts one sample keyed by its UTC timestamp. A second save with the same instant
    /// overwrites every metric of the first rather than adding a row.
    /// </summary>
    public void SaveMonitoringSample(MonitoringSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        lock (_sync)
        {
            ThrowIfDisposed();

            using var statement = _connection.Prepare(
                """
INSERT INTO monitoring_samples (
    timestamp_utc,
    cpu_load_percent,
    cpu_temperature_c,
    cpu_frequency_mhz,
    gpu_load_percent,
    gpu_temperature_c,
    gpu_memory_used_mb,
    gpu_memory_total_mb,
    memory_load_percent,
    used_memory_gb,
    total_memory_gb,
    download_bytes_per_second,
    upload_bytes_per_second)
VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
ON CONFLICT(timestamp_utc) DO UPDATE SET
    cpu_load_percent = excluded.cpu_load_percent,
    cpu_temperature_c = excluded.cpu_temperature_c,
    cpu_frequency_mhz = excluded.cpu_frequency_mhz,
    gpu_load_percent = excluded.gpu_load_percent,
    gpu_temperature_c = excluded.gpu_temperature_c,
    gpu_memory_used_mb = excluded.gpu_memory_used_mb,
    gpu_memory_total_mb = excluded.gpu_memory_total_mb,
    memory_load_percent = excluded.memory_load_percent,
    used_memory_gb = excluded.used_memory_gb,
    total_memory_gb = excluded.total_memory_gb,
    download_bytes_per_second =
        excluded.download_bytes_per_second,
    upload_bytes_per_second =
        excluded.upload_bytes_per_second;
""");

            // Parameter positions must match the column order of the INSERT above. Each metric
            // goes through SanitizeFinite, so NaN or infinity is stored as NULL.
            statement.Bind(1, FormatUtc(sample.Timestamp));
            statement.Bind(2, SanitizeFinite(sample.CpuLoadPercent));
            statement.Bind(3, SanitizeFinite(sample.CpuTemperatureC));
            statement.Bind(4, SanitizeFinite(sample.CpuFrequencyMhz));
            statement.Bind(5, SanitizeFinite(sample.GpuLoadPercent));
            statement.Bind(6, SanitizeFinite(sample.GpuTemperatureC));
            statement.Bind(7, SanitizeFinite(sample.GpuMemoryUsedMb));
            statement.Bind(8, SanitizeFinite(sample.GpuMemoryTotalMb));
            statement.Bind(9, SanitizeFinite(sample.MemoryLoadPercent));
            statement.Bind(10, SanitizeFinite(sample.UsedMemoryGb));
            statement.Bind(11, SanitizeFinite(sample.TotalMemoryGb));
            statement.Bind(12, SanitizeFinite(sample.DownloadBytesPerSecond));
            statement.Bind(13, SanitizeFinite(sample.UploadBytesPerSecond));

            ExpectDone(statement);
        }
    }

    /// <summary>
    /// Returns samples with since &lt;= timestamp &lt;= until, oldest first and at most maxPoints
    /// of them, thinning evenly by rowid when the period holds more rows. Both bounds are converted
    /// to UTC first, so local or UTC inputs give the same window.
    /// </summary>
    public IReadOnlyList<MonitoringSample> GetMonitoringSamples(
        DateTime sinceUtc,
        DateTime untilUtc,
        int maxPoints = 1500)
    {
        // maxPoints must be 1..5000, so the Math.Max guards below only ever see valid values.
        ValidateLimit(maxPoints);
        var since = sinceUtc.ToUniversalTime();
        var until = untilUtc.ToUniversalTime();
        if (until <= since)
        {
            throw new ArgumentOutOfRangeException(
                nameof(untilUtc),
                "La fin de période doit être après le début.");
        }

        lock (_sync)
        {
            ThrowIfDisposed();
            // The count decides between returning every row and thinning. It runs under the same
            // lock as the queries, so no write can land between them.
            long count = CountMonitoringSamples(since, until);
            if (count == 0)
            {
                return Array.Empty<MonitoringSample>();
            }

            int requestedPoints = Math.Max(1, maxPoints);
            // Fast path: the whole period fits, so rows come back unthinned in timestamp order.
            if (count <= requestedPoints)
            {
                return QueryMonitoringSamples(
                    since,
                    until,
                    stride: 1,
                    limit: requestedPoints,
                    applyStride: false);
            }

            // One slot of the budget is kept for the newest sample, appended afterwards, so the
            // thinned query may return at most maxPoints - 1 rows.
            int intervalCount = Math.Max(1, requestedPoints - 1);
            // The stride is the ceiling of count over the remaining slots. Example: 10000 rows and
            // maxPoints 1500 give intervalCount 1499 and stride ceil(6.67) = 7, so rows whose
            // rowid is a multiple of 7 are kept, up to 1499 of them. With maxPoints 1, stride
            // equals count.
            long stride = Math.Max(
                1L,
                (long)Math.Ceiling(count / (double)intervalCount));
            var sampled = QueryMonitoringSamples(
                since,
                until,
                stride,
                intervalCount,
                applyStride: true).ToList();
            // Adds the newest sample in the window unless thinning already ended on it, so a chart
            // always reaches the latest reading. Both timestamps come from ReadMonitoringSample as
            // local time, so the comparison is like for like.
            var latest = GetLatestMonitoringSample(since, until);
            if (latest is not null &&
                (sampled.Count == 0 ||
                 sampled[^1].Timestamp != latest.Timestamp))
            {
                sampled.Add(latest);
            }

            // Sorting restores order after the append. TakeLast keeps the newest maxPoints entries
            // if the appended row pushed the list one over.
            return sampled
                .OrderBy(sample => sample.Timestamp)
                .TakeLast(requestedPoints)
                .ToArray();
        }
    }

    /// <summary>
    /// Keyset page for a single pass over a period: the samples strictly after afterUtc up to
    /// untilUtc inclusive, oldest first, at most take rows, never thinned.
    /// </summary>
    public IReadOnlyList<MonitoringSample> ReadMonitoringSamplesAfter(
        DateTime afterUtc,
        DateTime untilUtc,
        int take)
    {
        // Bounds are bound as-is without a period check. Passing the last returned sample's
        // Timestamp, which is local, as afterUtc is fine because FormatUtc converts it back to the
        // same UTC text, and the strict > skips that row on the next page.
        ValidateLimit(take);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT timestamp_utc,
       cpu_load_percent,
       cpu_temperature_c,
       cpu_frequency_mhz,
       gpu_load_percent,
       gpu_temperature_c,
       gpu_memory_used_mb,
       gpu_memory_total_mb,
       memory_load_percent,
       used_memory_gb,
       total_memory_gb,
       download_bytes_per_second,
       upload_bytes_per_second
FROM monitoring_samples
WHERE timestamp_utc > ? AND timestamp_utc <= ?
ORDER BY timestamp_utc ASC
LIMIT ?;
""");
            statement.Bind(1, FormatUtc(afterUtc));
            statement.Bind(2, FormatUtc(untilUtc));
            statement.Bind(3, take);

            var results = new List<MonitoringSample>();
            // Rows are read until Step reports anything other than a row. An empty range therefore
            // gives an empty list, not an error.
            while (statement.Step() == SqliteStepResult.Row)
            {
                results.Add(ReadMonitoringSample(statement));
            }

            return results;
        }
    }

    /// <summary>
    /// Upserts by alert id and overwrites every column on conflict, including acknowledged.
    /// Re-saving an alert whose IsAcknowledged is false clears an acknowledgement set earlier by
    /// AcknowledgeAlert.
    /// </summary>
    public void SaveAlert(SentinelAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
INSERT INTO alerts (
    id, first_observed_utc, last_observed_utc, type,
    severity, source, numeric_value, numeric_threshold,
    unit, message, recommended_action, acknowledged)
VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
ON CONFLICT(id) DO UPDATE SET
    first_observed_utc = excluded.first_observed_utc,
    last_observed_utc = excluded.last_observed_utc,
    type = excluded.type,
    severity = excluded.severity,
    source = excluded.source,
    numeric_value = excluded.numeric_value,
    numeric_threshold = excluded.numeric_threshold,
    unit = excluded.unit,
    message = excluded.message,
    recommended_action = excluded.recommended_action,
    acknowledged = excluded.acknowledged;
""");

            BindAlert(statement, alert);
            ExpectDone(statement);
        }
    }

    /// <summary>
    /// Returns alerts last observed at or after sinceUtc, most recently observed first, capped at
    /// limit (1..5000).
    /// </summary>
    public IReadOnlyList<SentinelAlert> GetAlerts(
        DateTime sinceUtc,
        int limit = 500)
    {
        ValidateLimit(limit);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT id, first_observed_utc, last_observed_utc, type,
       severity, source, numeric_value, numeric_threshold,
       unit, message, recommended_action, acknowledged
FROM alerts
WHERE last_observed_utc >= ?
ORDER BY last_observed_utc DESC
LIMIT ?;
""");

            statement.Bind(1, FormatUtc(sinceUtc));
            statement.Bind(2, limit);

            var results = new List<SentinelAlert>();
            while (statement.Step() == SqliteStepResult.Row)
            {
                // Column indices follow the SELECT list. Stored integers are cast straight back to
                // AlertType and AlertSeverity, and NULL text in required fields becomes an empty
                // string, while unit stays nullable.
                results.Add(new SentinelAlert(
                    statement.GetString(0) ?? string.Empty,
                    ParseUtc(statement.GetString(1)),
                    ParseUtc(statement.GetString(2)),
                    (AlertType)statement.GetInt64(3),
                    (AlertSeverity)statement.GetInt64(4),
                    statement.GetString(5) ?? string.Empty,
                    statement.GetNullableDouble(6),
                    statement.GetNullableDouble(7),
                    statement.GetString(8),
                    statement.GetString(9) ?? string.Empty,
                    statement.GetString(10) ?? string.Empty,
                    statement.GetInt64(11) != 0));
            }

            return results;
        }
    }

    /// <summary>
    /// Sets the flag for one id and reports whether any row was changed. An unknown id gives false,
    /// not an exception.
    /// </summary>
    public bool AcknowledgeAlert(string alertId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);

        lock (_sync)
        {
            ThrowIfDisposed();

            using var statement = _connection.Prepare(
                """
UPDATE alerts SET acknowledged = 1 WHERE id = ?;
""");
            statement.Bind(1, alertId);
            ExpectDone(statement);
            // Read inside the lock so the changed-row count belongs to this UPDATE and not to a
            // statement from another thread.
            return _connection.GetChangedRowCount() > 0;
        }
    }

    /// <summary>
    /// Appends a diagnostic and returns its AUTOINCREMENT id. The four collections are stored as
    /// JSON text that GetDiagnostics reads back through Deserialize.
    /// </summary>
    public long SaveDiagnostic(DiagnosticResult diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
INSERT INTO diagnostics (
    timestamp_utc, status, findings_json,
    recommendations_json, checked_components_json,
    unavailable_components_json)
VALUES (?, ?, ?, ?, ?, ?);
""");

            statement.Bind(1, FormatUtc(diagnostic.Timestamp));
            statement.Bind(2, (long)diagnostic.Status);
            statement.Bind(
                3,
                JsonSerializer.Serialize(diagnostic.Findings));
            statement.Bind(
                4,
                JsonSerializer.Serialize(diagnostic.Recommendations));
            statement.Bind(
                5,
                JsonSerializer.Serialize(diagnostic.CheckedComponents));
            statement.Bind(
                6,
                JsonSerializer.Serialize(diagnostic.UnavailableComponents));

            ExpectDone(statement);
            // last_insert_rowid is per connection. Querying it inside the same lock right after
            // the INSERT makes it this row's id.
            using var idStatement = _connection.Prepare(
                """
SELECT last_insert_rowid();
""");
            if (idStatement.Step() != SqliteStepResult.Row)
            {
                throw new NativeSqliteException(
                    -1,
                    "last_insert_rowid",
                    "Aucun identifiant retourné.");
            }

            return idStatement.GetInt64(0);
        }
    }

    /// <summary>
    /// Returns diagnostics at or after sinceUtc, newest first. id DESC orders two diagnostics saved
    /// with the same timestamp by insertion, latest first.
    /// </summary>
    public IReadOnlyList<StoredDiagnostic> GetDiagnostics(
        DateTime sinceUtc,
        int limit = 100)
    {
        ValidateLimit(limit);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT id, timestamp_utc, status, findings_json,
       recommendations_json, checked_components_json,
       unavailable_components_json
FROM diagnostics
WHERE timestamp_utc >= ?
ORDER BY timestamp_utc DESC, id DESC
LIMIT ?;
""");

            statement.Bind(1, FormatUtc(sinceUtc));
            statement.Bind(2, limit);

            var results = new List<StoredDiagnostic>();
            while (statement.Step() == SqliteStepResult.Row)
            {
                // The JSON columns are decoded back into arrays. Blank text or a JSON null gives
                // an empty list, and malformed JSON throws from JsonSerializer.
                var result = new DiagnosticResult(
                    ParseUtc(statement.GetString(1)),
                    (DiagnosticStatus)statement.GetInt64(2),
                    Deserialize<DiagnosticFinding>(
                        statement.GetString(3)),
                    Deserialize<string>(statement.GetString(4)),
                    Deserialize<string>(statement.GetString(5)),
                    Deserialize<string>(statement.GetString(6)));

                results.Add(new StoredDiagnostic(
                    statement.GetInt64(0),
                    result));
            }

            return results;
        }
    }

    /// <summary>
    /// Raises the stored per-UTC-day CPU and GPU peaks when the new readings are higher. Returns
    /// false without writing when neither reading passes SensorValueValidator, and true once the
    /// upsert has run.
    /// </summary>
    public bool RecordTemperatureMaximum(
        DateTime timestamp,
        double? cpuTemperatureCelsius,
        double? gpuTemperatureCelsius)
    {
        // A null or out-of-range reading becomes null, which the SQL CASE treats as "keep what is
        // stored" for that component only.
        double? cpu = ValidateTemperature(cpuTemperatureCelsius);
        double? gpu = ValidateTemperature(gpuTemperatureCelsius);
        if (cpu is null && gpu is null)
        {
            return false;
        }

        // The row key is the UTC calendar day, so readings near local midnight can land on the
        // neighbouring day's row.
        var utc = timestamp.ToUniversalTime();
        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
INSERT INTO temperature_maxima (
    day_utc, cpu_max_celsius, gpu_max_celsius, updated_utc)
VALUES (?, ?, ?, ?)
ON CONFLICT(day_utc) DO UPDATE SET
    cpu_max_celsius = CASE
        WHEN excluded.cpu_max_celsius IS NULL
            THEN temperature_maxima.cpu_max_celsius
        WHEN temperature_maxima.cpu_max_celsius IS NULL OR
             excluded.cpu_max_celsius >
             temperature_maxima.cpu_max_celsius
            THEN excluded.cpu_max_celsius
        ELSE temperature_maxima.cpu_max_celsius
    END,
    gpu_max_celsius = CASE
        WHEN excluded.gpu_max_celsius IS NULL
            THEN temperature_maxima.gpu_max_celsius
        WHEN temperature_maxima.gpu_max_celsius IS NULL OR
             excluded.gpu_max_celsius >
             temperature_maxima.gpu_max_celsius
            THEN excluded.gpu_max_celsius
        ELSE temperature_maxima.gpu_max_celsius
    END,
    updated_utc = excluded.updated_utc;
""");

            // Example: the stored day has cpu 71.5 and gpu NULL, and a call brings cpu 68 and gpu
            // 60. The CASE keeps cpu 71.5, takes gpu 60, and updated_utc is replaced even when no
            // peak changes.
            statement.Bind(
                1,
                DateOnly.FromDateTime(utc)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            statement.Bind(2, cpu);
            statement.Bind(3, gpu);
            statement.Bind(4, FormatUtc(utc));
            ExpectDone(statement);
            return true;
        }
    }

    /// <summary>
    /// Returns daily peaks from sinceDayUtc onward, newest day first, at most limit days (default
    /// 366).
    /// </summary>
    public IReadOnlyList<TemperatureMaximum> GetTemperatureMaxima(
        DateOnly sinceDayUtc,
        int limit = 366)
    {
        ValidateLimit(limit);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT day_utc, cpu_max_celsius, gpu_max_celsius,
       updated_utc
FROM temperature_maxima
WHERE day_utc >= ?
ORDER BY day_utc DESC
LIMIT ?;
""");

            // yyyy-MM-dd sorts lexically in date order, which makes the >= comparison on text
            // correct.
            statement.Bind(
                1,
                sinceDayUtc.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture));
            statement.Bind(2, limit);

            var results = new List<TemperatureMaximum>();
            while (statement.Step() == SqliteStepResult.Row)
            {
                // Parsing uses the exact stored format. A NULL or differently shaped day_utc
                // throws FormatException rather than returning a default date.
                results.Add(new TemperatureMaximum(
                    DateOnly.ParseExact(
                        statement.GetString(0) ?? string.Empty,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None),
                    statement.GetNullableDouble(1),
                    statement.GetNullableDouble(2),
                    ParseUtc(statement.GetString(3))));
            }

            return results;
        }
    }

    /// <summary>
    /// Appends a free-form event and returns its new id. category, source and message must not be
    /// blank and are stored trimmed, while detailsJson is stored unchanged and not checked as JSON.
    /// </summary>
    public long RecordEvent(
        DateTime timestamp,
        string category,
        AlertSeverity severity,
        string source,
        string message,
        string? detailsJson = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
INSERT INTO history_events (
    timestamp_utc, category, severity, source,
    message, details_json)
VALUES (?, ?, ?, ?, ?, ?);
""");
            statement.Bind(1, FormatUtc(timestamp));
            statement.Bind(2, category.Trim());
            statement.Bind(3, (long)severity);
            statement.Bind(4, source.Trim());
            statement.Bind(5, message.Trim());
            statement.Bind(6, detailsJson);
            ExpectDone(statement);
            // Shares the lock with the INSERT, so the returned id is this event's row.
            return GetLastInsertRowId();
        }
    }

    /// <summary>
    /// Returns events at or after sinceUtc, newest first, with id DESC keeping same-timestamp
    /// events in reverse insertion order.
    /// </summary>
    public IReadOnlyList<HistoryEvent> GetEvents(
        DateTime sinceUtc,
        int limit = 500)
    {
        ValidateLimit(limit);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT id, timestamp_utc, category, severity, source,
       message, details_json
FROM history_events
WHERE timestamp_utc >= ?
ORDER BY timestamp_utc DESC, id DESC
LIMIT ?;
""");
            statement.Bind(1, FormatUtc(sinceUtc));
            statement.Bind(2, limit);

            var results = new List<HistoryEvent>();
            while (statement.Step() == SqliteStepResult.Row)
            {
                results.Add(new HistoryEvent(
                    statement.GetInt64(0),
                    ParseUtc(statement.GetString(1)),
                    statement.GetString(2) ?? string.Empty,
                    (AlertSeverity)statement.GetInt64(3),
                    statement.GetString(4) ?? string.Empty,
                    statement.GetString(5) ?? string.Empty,
                    statement.GetString(6)));
            }

            return results;
        }
    }

    /// <summary>
    /// Appends one maintenance record and returns its id. operation and outcome are trimmed and
    /// must not be blank, and details may be null.
    /// </summary>
    public long RecordMaintenance(
        DateTime timestamp,
        string operation,
        string outcome,
        string? details = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(outcome);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
INSERT INTO maintenance_events (
    timestamp_utc, operation, outcome, details)
VALUES (?, ?, ?, ?);
""");
            statement.Bind(1, FormatUtc(timestamp));
            statement.Bind(2, operation.Trim());
            statement.Bind(3, outcome.Trim());
            statement.Bind(4, details);
            ExpectDone(statement);
            return GetLastInsertRowId();
        }
    }

    /// <summary>
    /// Returns maintenance records at or after sinceUtc, newest first, ties broken by id, capped at
    /// limit.
    /// </summary>
    public IReadOnlyList<MaintenanceEvent> GetMaintenanceEvents(
        DateTime sinceUtc,
        int limit = 500)
    {
        ValidateLimit(limit);

        lock (_sync)
        {
            ThrowIfDisposed();
            using var statement = _connection.Prepare(
                """
SELECT id, timestamp_utc, operation, outcome, details
FROM maintenance_events
WHERE timestamp_utc >= ?
ORDER BY timestamp_utc DESC, id DESC
LIMIT ?;
""");
            statement.Bind(1, FormatUtc(sinceUtc));
            statement.Bind(2, limit);

            var results = new List<MaintenanceEvent>();
            while (statement.Step() == SqliteStepResult.Row)
            {
                results.Add(new MaintenanceEvent(
                    statement.GetInt64(0),
                    ParseUtc(statement.GetString(1)),
                    statement.GetString(2) ?? string.Empty,
                    statement.GetString(3) ?? string.Empty,
                    statement.GetString(4)));
            }

            return results;
        }
    }

    /// <summary>
    /// Deletes alerts, diagnostics, daily peaks, events and maintenance records older than the
    /// cutoff, and returns how many rows went from each table. The comparison is strict, so rows
    /// stamped exactly at the cutoff stay.
    /// </summary>
    public HistoryPurgeResult PurgeBefore(DateTime cutoffUtc)
    {
        string cutoff = FormatUtc(cutoffUtc);
        // Daily peaks are compared by UTC day. A cutoff at 2 p.m. UTC keeps that day's row and
        // removes only earlier days.
        string day = DateOnly.FromDateTime(cutoffUtc.ToUniversalTime())
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        int alerts = 0;
        int diagnostics = 0;
        int temperatures = 0;
        int events = 0;
        int maintenance = 0;

        lock (_sync)
        {
            ThrowIfDisposed();
            // The five deletes go through one RunInTransaction call. The counts are written by the
            // lambda into the locals above, and the result is built from them after the lock is
            // released.
            _connection.RunInTransaction(() =>
            {
                // Alerts are aged by their last observation, so an alert that first fired long ago
                // but was seen again after the cutoff is kept.
                alerts = DeleteBefore("alerts", "last_observed_utc", cutoff);
                diagnostics = DeleteBefore("diagnostics", "timestamp_utc", cutoff);
                temperatures = DeleteBefore("temperature_maxima", "day_utc", day);
                events = DeleteBefore("history_events", "timestamp_utc", cutoff);
                maintenance = DeleteBefore(
                    "maintenance_events",
                    "timestamp_utc",
                    cutoff);
            });
        }

        return new HistoryPurgeResult(
            alerts,
            diagnostics,
            temperatures,
            events,
            maintenance);
    }

    /// <summary>
    /// Safe to call more than once: only the first call disposes the connection. The flag is set
    /// under the lock so a concurrent call cannot slip past ThrowIfDisposed onto a closed
    /// connection.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _connection.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Runs as one script on every open. CREATE ... IF NOT EXISTS leaves existing tables and data
    /// untouched, and user_version is set to 2 each time.
    /// </summary>
    private void InitializeSchema()
    {
        _connection.Execute(
            """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
PRAGMA foreign_keys = ON;
PRAGMA trusted_schema = OFF;

CREATE TABLE IF NOT EXISTS alerts (
    id TEXT PRIMARY KEY NOT NULL,
    first_observed_utc TEXT NOT NULL,
    last_observed_utc TEXT NOT NULL,
    type INTEGER NOT NULL,
    severity INTEGER NOT NULL,
    source TEXT NOT NULL,
    numeric_value REAL NULL,
    numeric_threshold REAL NULL,
    unit TEXT NULL,
    message TEXT NOT NULL,
    recommended_action TEXT NOT NULL,
    acknowledged INTEGER NOT NULL CHECK (acknowledged IN (0, 1))
);

CREATE INDEX IF NOT EXISTS ix_alerts_last_observed
    ON alerts(last_observed_utc DESC);

CREATE TABLE IF NOT EXISTS diagnostics (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    status INTEGER NOT NULL,
    findings_json TEXT NOT NULL,
    recommendations_json TEXT NOT NULL,
    checked_components_json TEXT NOT NULL,
    unavailable_components_json TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_diagnostics_timestamp
    ON diagnostics(timestamp_utc DESC);

CREATE TABLE IF NOT EXISTS temperature_maxima (
    day_utc TEXT PRIMARY KEY NOT NULL,
    cpu_max_celsius REAL NULL,
    gpu_max_celsius REAL NULL,
    updated_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS history_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    category TEXT NOT NULL,
    severity INTEGER NOT NULL,
    source TEXT NOT NULL,
    message TEXT NOT NULL,
    details_json TEXT NULL
);

CREATE INDEX IF NOT EXISTS ix_history_events_timestamp
    ON history_events(timestamp_utc DESC);

CREATE TABLE IF NOT EXISTS maintenance_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    operation TEXT NOT NULL,
    outcome TEXT NOT NULL,
    details TEXT NULL
);

CREATE INDEX IF NOT EXISTS ix_maintenance_timestamp
    ON maintenance_events(timestamp_utc DESC);

CREATE TABLE IF NOT EXISTS monitoring_samples (
    timestamp_utc TEXT PRIMARY KEY NOT NULL,
    cpu_load_percent REAL NULL,
    cpu_temperature_c REAL NULL,
    cpu_frequency_mhz REAL NULL,
    gpu_load_percent REAL NULL,
    gpu_temperature_c REAL NULL,
    gpu_memory_used_mb REAL NULL,
    gpu_memory_total_mb REAL NULL,
    memory_load_percent REAL NULL,
    used_memory_gb REAL NULL,
    total_memory_gb REAL NULL,
    download_bytes_per_second REAL NULL,
    upload_bytes_per_second REAL NULL
);

CREATE INDEX IF NOT EXISTS ix_monitoring_samples_timestamp
    ON monitoring_samples(timestamp_utc ASC);

PRAGMA user_version = 2;
""");
    }

    /// <summary>
    /// Counts samples in the inclusive window. Callers must already hold _sync, and Step must yield
    /// a row or a NativeSqliteException with code -1 is thrown.
    /// </summary>
    private long CountMonitoringSamples(
        DateTime sinceUtc,
        DateTime untilUtc)
    {
        using var statement = _connection.Prepare(
            """
SELECT COUNT(*)
FROM monitoring_samples
WHERE timestamp_utc >= ? AND timestamp_utc <= ?;
""");
        statement.Bind(1, FormatUtc(sinceUtc));
        statement.Bind(2, FormatUtc(untilUtc));

        if (statement.Step() != SqliteStepResult.Row)
        {
            throw new NativeSqliteException(
                -1,
                "monitoring_count",
                "Le nombre de mesures n'a pas pu être lu.");
        }

        return statement.GetInt64(0);
    }

    /// <summary>
    /// Reads samples in the inclusive window, oldest first. With applyStride, only rows whose
    /// implicit rowid is divisible by stride are kept, which spreads picks over the table's
    /// insertion order rather than exactly by time. Caller holds _sync.
    /// </summary>
    private IReadOnlyList<MonitoringSample> QueryMonitoringSamples(
        DateTime sinceUtc,
        DateTime untilUtc,
        long stride,
        int limit,
        bool applyStride)
    {
        string sql = applyStride ?
            """
SELECT timestamp_utc,
       cpu_load_percent,
       cpu_temperature_c,
       cpu_frequency_mhz,
       gpu_load_percent,
       gpu_temperature_c,
       gpu_memory_used_mb,
       gpu_memory_total_mb,
       memory_load_percent,
       used_memory_gb,
       total_memory_gb,
       download_bytes_per_second,
       upload_bytes_per_second
FROM monitoring_samples
WHERE timestamp_utc >= ?
  AND timestamp_utc <= ?
  AND (rowid % ?) = 0
ORDER BY timestamp_utc ASC
LIMIT ?;
""" :
            """
SELECT timestamp_utc,
       cpu_load_percent,
       cpu_temperature_c,
       cpu_frequency_mhz,
       gpu_load_percent,
       gpu_temperature_c,
       gpu_memory_used_mb,
       gpu_memory_total_mb,
       memory_load_percent,
       used_memory_gb,
       total_memory_gb,
       download_bytes_per_second,
       upload_bytes_per_second
FROM monitoring_samples
WHERE timestamp_utc >= ?
  AND timestamp_utc <= ?
ORDER BY timestamp_utc ASC
LIMIT ?;
""";

        using var statement = _connection.Prepare(sql);
        statement.Bind(1, FormatUtc(sinceUtc));
        statement.Bind(2, FormatUtc(untilUtc));
        // The two SQL texts differ in placeholder count, so the limit's parameter index depends on
        // applyStride.
        if (applyStride)
        {
            statement.Bind(3, stride);
            statement.Bind(4, limit);
        }
        else
        {
            statement.Bind(3, limit);
        }

        var results = new List<MonitoringSample>();
        while (statement.Step() == SqliteStepResult.Row)
        {
            results.Add(ReadMonitoringSample(statement));
        }

        return results;
    }

    /// <summary>
    /// Returns the newest sample in the inclusive window, or null when the window is empty. Caller
    /// holds _sync.
    /// </summary>
    private MonitoringSample? GetLatestMonitoringSample(
        DateTime sinceUtc,
        DateTime untilUtc)
    {
        using var statement = _connection.Prepare(
            """
SELECT timestamp_utc,
       cpu_load_percent,
       cpu_temperature_c,
       cpu_frequency_mhz,
       gpu_load_percent,
       gpu_temperature_c,
       gpu_memory_used_mb,
       gpu_memory_total_mb,
       memory_load_percent,
       used_memory_gb,
       total_memory_gb,
       download_bytes_per_second,
       upload_bytes_per_second
FROM monitoring_samples
WHERE timestamp_utc >= ? AND timestamp_utc <= ?
ORDER BY timestamp_utc DESC
LIMIT 1;
""");
        statement.Bind(1, FormatUtc(sinceUtc));
        statement.Bind(2, FormatUtc(untilUtc));
        return statement.Step() == SqliteStepResult.Row ?
            ReadMonitoringSample(statement) :
            null;
    }

    /// <summary>
    /// Column indices 0..12 match the SELECT lists above. Timestamps are returned in local time,
    /// CPU and GPU metrics stay nullable, and memory and network columns read as 0 when NULL.
    /// </summary>
    private static MonitoringSample ReadMonitoringSample(
        NativeSqliteStatement statement) => new(
        ParseUtc(statement.GetString(0)!).ToLocalTime(),
        statement.GetNullableDouble(1),
        statement.GetNullableDouble(2),
        statement.GetNullableDouble(3),
        statement.GetNullableDouble(4),
        statement.GetNullableDouble(5),
        statement.GetNullableDouble(6),
        statement.GetNullableDouble(7),
        statement.GetNullableDouble(8) ?? 0,
        statement.GetNullableDouble(9) ?? 0,
        statement.GetNullableDouble(10) ?? 0,
        statement.GetNullableDouble(11) ?? 0,
        statement.GetNullableDouble(12) ?? 0);

    /// <summary>
    /// Positions 1..12 must follow the column order of the alerts INSERT. Non-finite values and
    /// thresholds become NULL, and the boolean is stored as 0 or 1 to satisfy the CHECK constraint.
    /// </summary>
    private static void BindAlert(
        NativeSqliteStatement statement,
        SentinelAlert alert)
    {
        statement.Bind(1, alert.Id);
        statement.Bind(2, FormatUtc(alert.FirstObserved));
        statement.Bind(3, FormatUtc(alert.LastObserved));
        statement.Bind(4, (long)alert.Type);
        statement.Bind(5, (long)alert.Severity);
        statement.Bind(6, alert.Source);
        statement.Bind(7, SanitizeFinite(alert.Value));
        statement.Bind(8, SanitizeFinite(alert.Threshold));
        statement.Bind(9, alert.Unit);
        statement.Bind(10, alert.Message);
        statement.Bind(11, alert.RecommendedAction);
        statement.Bind(12, alert.IsAcknowledged ? 1L : 0L);
    }

    /// <summary>
    /// Deletes rows whose column text sorts before the cutoff and returns the changed-row count.
    /// Table and column are placed into the SQL text, and only the cutoff is a bound parameter.
    /// </summary>
    private int DeleteBefore(string table, string column, string cutoff)
    {
        using var statement = _connection.Prepare(
            $"DELETE FROM {table} WHERE {column} < ?;");
        statement.Bind(1, cutoff);
        ExpectDone(statement);
        return _connection.GetChangedRowCount();
    }

    /// <summary>
    /// Returns the id of the last row inserted on this connection. It must run under the same lock
    /// as the INSERT it follows.
    /// </summary>
    private long GetLastInsertRowId()
    {
        using var statement = _connection.Prepare(
            """
SELECT last_insert_rowid();
""");
        if (statement.Step() != SqliteStepResult.Row)
        {
            throw new NativeSqliteException(
                -1,
                "last_insert_rowid",
                "Aucun identifiant retourné.");
        }

        return statement.GetInt64(0);
    }

    /// <summary>
    /// Decodes a stored JSON array. Null, empty or whitespace text, or a literal JSON null, gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<T> Deserialize<T>(string? json)
        => string.IsNullOrWhiteSpace(json) ?
            Array.Empty<T>() :
            JsonSerializer.Deserialize<T[]>(json) ??
                Array.Empty<T>();

    /// <summary>
    /// Null, or any value SensorValueValidator rejects, becomes null, so a bad sensor reading is
    /// stored as no reading.
    /// </summary>
    private static double? ValidateTemperature(double? value) =>
        value is not null &&
        SensorValueValidator.IsValidTemperature(value.Value) ?
            value :
            null;

    /// <summary>
    /// NaN and positive or negative infinity become null. Every finite value, negatives included,
    /// passes unchanged.
    /// </summary>
    private static double? SanitizeFinite(double? value) =>
        value is not null && double.IsFinite(value.Value) ? value : null;

    /// <summary>
    /// Write statements must finish in a single step. Anything other than Done throws
    /// NativeSqliteException with code -1, which ends the enclosing call before any later step.
    /// </summary>
    private static void ExpectDone(NativeSqliteStatement statement)
    {
        if (statement.Step() != SqliteStepResult.Done)
        {
            throw new NativeSqliteException(
                -1,
                "step",
                "La requête d'écriture n'est pas terminée.");
        }
    }

    /// <summary>
    /// "O" on a UTC DateTime yields fixed-width text ending in Z, such as
    /// 2024-01-02T03:04:05.0000000Z, so text order equals time order. A DateTime of Unspecified
    /// kind is treated as local when converted.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses stored text back to a UTC DateTime. RoundtripKind keeps the Z as DateTimeKind.Utc,
    /// and null or unreadable text throws FormatException naming the value.
    /// </summary>
    private static DateTime ParseUtc(string? value)
    {
        if (!DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var result))
        {
            throw new FormatException(
                $"Date SQLite invalide : '{value}'.");
        }

        return result.ToUniversalTime();
    }

    /// <summary>
    /// Accepts 1 through MaximumQueryLimit inclusive. Zero, negatives and anything above 5000 throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateLimit(int limit)
    {
        if (limit is < 1 or > MaximumQueryLimit)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
    }

    /// <summary>
    /// Called inside the lock by every public method except Dispose, so a store disposed on another
    /// thread is detected before the connection is used.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SqliteHistoryStore));
        }
    }
}
