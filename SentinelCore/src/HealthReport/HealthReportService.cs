using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.History;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.HealthReport;

/// <summary>
/// Ready with a report means served; Failed with no report means the last background run threw;
/// neither flag set means still pending.
/// </summary>
public sealed record HealthReportResponse(bool Ready, bool Failed, HealthReport? Report);

/// <summary>
/// Produces the local health report from the locally recorded history.
/// The work below is a single pass over the records already on disk.
/// </summary>
public sealed class HealthReportService
{
    public const int FreeDays = 7;

    /// <summary>Records read per round trip.</summary>
    public const int ChunkSize = 5_000;

    /// <summary>
    /// Hard ceiling on records accumulated in one pass. If the ceiling is
    /// reached the truncation is logged rather than the pass running away
    /// with memory.
    /// </summary>
    public const int MaximumSamplesPerPeriod = 1_500_000;

    /// <summary>
    /// NormalizeDays depends on these levels; a period outside them is never cached or computed.
    /// </summary>
    public static readonly int[] AllowedDays = [7, 30, 90];

    /// <summary>How long a computed report is served from the cache.</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);

    private readonly Func<IHealthSampleReader> _openReader;
    private readonly Func<IReadOnlyList<UnexpectedShutdownRecord>> _shutdowns;
    private readonly Func<bool> _proAllowed;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeZoneInfo _zone;
    private readonly Action<string> _log;
    private readonly Func<Action, Task> _run;

    private readonly object _sync = new();
    /// <summary>
    /// Keyed by period and pro, not by the restricted flag: a non-pro request for 30 resolves to
    /// (7, false), the same entry as a plain 7-day request.
    /// </summary>
    private readonly Dictionary<(int Days, bool Pro), (DateTime At, HealthReport Report)> _cache = new();
    private readonly HashSet<(int Days, bool Pro)> _running = new();
    /// <summary>
    /// A failure is reported once: the next Request removes it and schedules a new run.
    /// </summary>
    private readonly HashSet<(int Days, bool Pro)> _failed = new();

    public HealthReportService(
        Func<IHealthSampleReader> openReader,
        Func<IReadOnlyList<UnexpectedShutdownRecord>> shutdowns,
        Func<bool> proAllowed,
        Func<DateTime>? utcNow = null,
        TimeZoneInfo? zone = null,
        Action<string>? log = null,
        Func<Action, Task>? run = null)
    {
        _openReader = openReader ?? throw new ArgumentNullException(nameof(openReader));
        _shutdowns = shutdowns ?? throw new ArgumentNullException(nameof(shutdowns));
        _proAllowed = proAllowed ?? throw new ArgumentNullException(nameof(proAllowed));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _zone = zone ?? TimeZoneInfo.Local;
        _log = log ?? (_ => { });
        _run = run ?? (work => Task.Run(work));
    }

    /// <summary>
    /// Maps a requested period onto the largest supported level not above it,
    /// without ever failing: anything below the smallest level gives 7.
    /// </summary>
    public static int NormalizeDays(int requested)
    {
        // For example 45 gives 30, 500 gives 90, and 3 or a negative value gives 7.
        return AllowedDays
            .Where(days => days <= requested)
            .DefaultIfEmpty(FreeDays)
            .Max();
    }

    /// <summary>
    /// Non-blocking. Always serves from the cache while it is fresh, otherwise
    /// schedules at most one background computation per period and reports
    /// pending. Repeated callers neither queue work nor block a UI thread.
    /// </summary>
    public HealthReportResponse Request(int requestedDays)
    {
        var (days, pro, restricted) = Resolve(requestedDays);
        var key = (days, pro);

        lock (_sync)
        {
            if (TryCached(key, restricted, out var fresh))
            {
                return new HealthReportResponse(true, false, fresh);
            }

            // Removing the mark means the following request retries instead of reporting failure
            // forever.
            if (_failed.Remove(key))
            {
                return new HealthReportResponse(false, true, null);
            }

            if (_running.Contains(key))
            {
                return new HealthReportResponse(false, false, null);
            }

            // Marked inside the lock before scheduling, so a concurrent caller sees pending
            // instead of starting a second run.
            _running.Add(key);
        }

        // A runner that has already completed has cached the report or
        // recorded the failure; read it back now instead of reporting pending.
        var completion = _run(() =>
        {
            // OutOfMemoryException is neither logged nor marked failed, but the finally still
            // clears the running mark so a later request can schedule again.
            try
            {
                Compute(days, pro, restricted);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log("Rapport de sante en echec : " + ex.GetType().Name);
                lock (_sync)
                {
                    _failed.Add(key);
                }
            }
            finally
            {
                lock (_sync)
                {
                    _running.Remove(key);
                }
            }
        });

        if (completion.IsCompleted)
        {
            lock (_sync)
            {
                if (TryCached(key, restricted, out var landed))
                {
                    return new HealthReportResponse(true, false, landed);
                }

                if (_failed.Remove(key))
                {
                    return new HealthReportResponse(false, true, null);
                }
            }
        }

        return new HealthReportResponse(false, false, null);
    }

    /// <summary>Synchronous form, for tests and non-UI callers.</summary>
    public HealthReport Build(int requestedDays)
    {
        var (days, pro, restricted) = Resolve(requestedDays);
        lock (_sync)
        {
            // Build neither checks nor sets the running mark, so it can compute alongside a
            // background run for the same key; the last to finish owns the cache entry.
            if (TryCached((days, pro), restricted, out var cached))
            {
                return cached;
            }
        }

        return Compute(days, pro, restricted);
    }

    private (int Days, bool Pro, bool Restricted) Resolve(int requestedDays)
    {
        var pro = _proAllowed();
        var days = NormalizeDays(requestedDays);
        // A non-pro request above 7 days is served the 7-day report and flagged restricted.
        var restricted = !pro && days > FreeDays;
        return (restricted ? FreeDays : days, pro, restricted);
    }

    private bool TryCached((int Days, bool Pro) key, bool restricted, out HealthReport report)
    {
        report = null!;
        var now = _utcNow();
        // An entry stamped later than now, as after the clock moves back, is treated as stale, as
        // is one at least one minute old.
        if (!_cache.TryGetValue(key, out var entry) || now < entry.At || now - entry.At >= CacheLifetime)
        {
            return false;
        }

        // The flag is reapplied per request because restricted and unrestricted requests share one
        // entry.
        report = entry.Report with { Restricted = restricted };
        return true;
    }

    private HealthReport Compute(int days, bool pro, bool restricted)
    {
        // One timestamp ends the current window and stamps the cache entry.
        var generatedAtUtc = _utcNow();
        var currentFrom = generatedAtUtc - TimeSpan.FromDays(days);

        HealthPeriod current;
        HealthPeriod? previous;
        // The previous window has the same length and ends where the current one starts: for 30
        // days, [now-60d, now-30d] then [now-30d, now].
        using (var reader = _openReader())
        {
            current = Summarize(reader, currentFrom, generatedAtUtc);
            previous = pro
                ? Summarize(reader, currentFrom - TimeSpan.FromDays(days), currentFrom)
                : null;
        }

        // Reading the shutdown journal must not be able to fail the health
        // report: an I/O, access or state error yields no groups, not an
        // error, so the rest of the report stays useful. Other failures are
        // left to propagate to the caller.
        IReadOnlyList<UnexpectedShutdownRecord> shutdowns;
        try
        {
            shutdowns = _shutdowns();
        }
        catch (Exception ex) when (
            ex is IOException
            or UnauthorizedAccessException
            or InvalidOperationException)
        {
            shutdowns = Array.Empty<UnexpectedShutdownRecord>();
        }

        var report = HealthReportBuilder.Build(
            days, pro, restricted, generatedAtUtc, current, previous, shutdowns);

        lock (_sync)
        {
            _cache[(days, pro)] = (generatedAtUtc, report);
        }

        return report;
    }

    private HealthPeriod Summarize(IHealthSampleReader reader, DateTime fromUtc, DateTime toUtc)
    {
        var accumulator = new HealthAccumulator(fromUtc, toUtc, _zone);

        // Keyset paging on the recorded time rather than an offset.
        var cursor = fromUtc;
        long read = 0;
        // Checked between chunks; with 5,000 per chunk, 300 full chunks reach the ceiling exactly.
        while (read < MaximumSamplesPerPeriod)
        {
            var chunk = reader.ReadAfter(cursor, toUtc, ChunkSize);
            if (chunk.Count == 0)
            {
                break;
            }

            foreach (var sample in chunk)
            {
                accumulator.Add(sample);
            }

            read += chunk.Count;

            var last = AsUtc(chunk[chunk.Count - 1].Timestamp);
            // A cursor that does not advance would fetch the same page forever.
            if (last <= cursor)
            {
                break;
            }

            cursor = last;
            // A short chunk means nothing is left in the window.
            if (chunk.Count < ChunkSize)
            {
                break;
            }
        }

        if (read >= MaximumSamplesPerPeriod)
        {
            _log("Rapport de sante : periode tronquee a " + MaximumSamplesPerPeriod + " mesures.");
        }

        return accumulator.Finish();
    }

    /// <summary>
    /// Local and Unspecified times are converted as local, so the cursor and record times compare
    /// in one kind.
    /// </summary>
    private static DateTime AsUtc(DateTime time) =>
        time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);
}
