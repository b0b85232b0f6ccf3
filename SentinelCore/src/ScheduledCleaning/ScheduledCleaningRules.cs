/*
 * Validates requested schedule settings, persists them and runs the aged cleaning through the
 * maintenance service. ScheduledCleaningRules.TryNormalize checks the fields in a fixed order and
 * decides the activation timestamp. ScheduledCleaningService.Save loads the current file under a
 * lock, normalizes against its settings and writes the result back. RunAsync allows one run at a
 * time through an interlocked flag, runs the clean on a worker task, turns cancellation and the
 * listed exception types into an outcome, and appends a history record under the same lock.
 * Preview uses the same category list and age floor as a run, but calls the analysis method
 * instead of the cleaning one.
 */
namespace Sentinel.Core.ScheduledCleaning;

/// <summary>
/// Pure rules shared by the user interface and the service, so that the persistence
/// and the decisions use exactly the same values.
/// </summary>
public static class ScheduledCleaningRules
{
    /// <summary>
    /// Only these day counts pass validation, so a requested MinimumAgeDays of 2 fails with "age".
    /// </summary>
    public static readonly int[] AllowedAgeDays = [1, 3, 7, 14, 30];

    public static bool TryNormalize(
        CleaningScheduleSettings requested,
        CleaningScheduleSettings? previous,
        DateTime nowUtc,
        out CleaningScheduleSettings normalized,
        out string? errorCode)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // This is assigned before any check, so on every failure the out value is the previous
        // settings, or Default when there are none.
        normalized = previous ?? CleaningScheduleSettings.Default;
        // Enum.IsDefined also rejects integers cast to the enum outside its declared members, such
        // as (CleaningFrequency)99.
        if (!Enum.IsDefined(requested.Frequency))
        {
            return Fail("frequency", out errorCode);
        }

        if (!Enum.IsDefined(requested.Day))
        {
            return Fail("day", out errorCode);
        }

        // 1439 is 23 * 60 + 59, the last minute of a day, which is the same range LatestSlot
        // accepts.
        if (requested.TimeMinutes is < 0 or > 1439)
        {
            return Fail("time", out errorCode);
        }

        if (!AllowedAgeDays.Contains(requested.MinimumAgeDays))
        {
            return Fail("age", out errorCode);
        }

        // A disabled schedule may have no category selected; only enabling one requires at least
        // one.
        if (requested.Enabled && !requested.HasAnyCategory)
        {
            return Fail("no-category", out errorCode);
        }

        // A changed slot creates a new activation boundary even when it stays
        // enabled: the old slots must not be run retroactively with the new rules.
        var restamp = previous is null
            || previous.Frequency != requested.Frequency
            || previous.Day != requested.Day
            || previous.TimeMinutes != requested.TimeMinutes;
        // Example: a schedule that stays enabled at the same 120-minute slot keeps its old since,
        // so changing only MinimumAgeDays keeps it too. Moving the slot to 180 stamps nowUtc.
        // Disabling stores null, so enabling again later stamps a fresh boundary.
        DateTime? stamp = requested.Enabled
            ? (previous is { Enabled: true, EnabledSinceUtc: { } since } && !restamp ? since : nowUtc)
            : null;
        // Every other field is copied from requested, and any EnabledSinceUtc the caller supplied
        // is replaced.
        normalized = requested with { EnabledSinceUtc = stamp };
        errorCode = null;
        return true;
    }

    /// <summary>
    /// Sets the error code and returns false, so each check can fail in a single return statement.
    /// </summary>
    internal static bool Fail(string code, out string error)
    {
        error = code;
        return false;
    }
}

/// <summary>
/// Owns schedule persistence and the one maintenance path.  Rejected saves return
/// the current file.
/// </summary>
public sealed class ScheduledCleaningService
{
    private readonly ScheduledCleaningStore _store;
    private readonly Maintenance.MaintenanceService _maintenance;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<IReadOnlyCollection<Maintenance.MaintenanceCategory>, TimeSpan, DateTime, CancellationToken, Maintenance.MaintenanceAgedCleanResult> _clean;
    /// <summary>
    /// Serializes the load-modify-save sequences in Save and in RunAsync's history append, so one
    /// cannot overwrite the other's write within this instance.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// 0 when idle and 1 while a run is active; it is only accessed through Interlocked and
    /// Volatile.
    /// </summary>
    private int _running;

    public ScheduledCleaningService(ScheduledCleaningStore store, Maintenance.MaintenanceService maintenance,
        Func<DateTime>? utcNow = null)
        : this(store, maintenance, utcNow, null)
    {
    }

    internal ScheduledCleaningService(ScheduledCleaningStore store, Maintenance.MaintenanceService maintenance,
        Func<DateTime>? utcNow,
        Func<IReadOnlyCollection<Maintenance.MaintenanceCategory>, TimeSpan, DateTime, CancellationToken,
            Maintenance.MaintenanceAgedCleanResult>? clean)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _clean = clean ?? ((categories, age, now, token) => _maintenance.CleanOlderThan(categories, age, now, token));
    }

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public ScheduledCleaningFile Get() => _store.Load();

    public ScheduledCleaningSaveResult Save(CleaningScheduleSettings requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        lock (_sync)
        {
            var current = _store.Load();
            if (!ScheduledCleaningRules.TryNormalize(requested, current.Settings, _utcNow(),
                out var normalized, out var errorCode))
            {
                // The file passed back is the one just loaded, unchanged, along with the rule's
                // error code.
                return new(false, errorCode, current);
            }

            // Only Settings is replaced; the history comes from the load made under this same
            // lock.
            var previous = current with { Settings = normalized };
            return _store.Save(previous, out _)
                ? new(true, null, previous)
                : new(false, "save-failed", current);
        }
    }

    /// <summary>
    /// Previews the exact data a run would delete, using the given settings (or the
    /// stored ones) and without modifying the files.
    /// </summary>
    public Maintenance.MaintenanceAgedScanResult Preview(
        CleaningScheduleSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        var configured = settings ?? _store.Load().Settings;
        // Math.Max(1, ...) keeps the age at one day or more even for settings that were never
        // normalized, for example 0 becomes one day.
        return _maintenance.AnalyzeOlderThan(Categories(configured), TimeSpan.FromDays(Math.Max(1, configured.MinimumAgeDays)),
            _utcNow(), cancellationToken);
    }

    /// <summary>
    /// Runs the configured cleaning once on a worker task and appends the outcome to
    /// the history.  Only one run can be in progress at a time.
    /// </summary>
    public async Task<ScheduledCleaningRunResult> RunAsync(CleaningRunTrigger trigger,
        CancellationToken cancellationToken = default)
    {
        // Sets the flag to 1 only if it was 0. A concurrent second call sees 1 and returns without
        // touching the store.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return new(false, ScheduledCleaningRunResult.AlreadyRunning, null);
        }

        try
        {
            var settings = _store.Load().Settings;
            var categories = Categories(settings).ToArray();
            if (categories.Length == 0)
            {
                return new(false, ScheduledCleaningRunResult.NoCategory, null);
            }

            // This instant is the reference time for the clean and becomes StartedUtc, which IsDue
            // compares against the slot.
            var started = _utcNow();
            var outcome = CleaningRunOutcome.Completed;
            Maintenance.MaintenanceAgedCleanResult? result = null;
            try
            {
                // If the token is already cancelled, Task.Run does not start the work and throws
                // OperationCanceledException, which the handler below turns into Cancelled.
                result = await Task.Run(() => _clean(categories, TimeSpan.FromDays(Math.Max(1, settings.MinimumAgeDays)), started,
                    cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = CleaningRunOutcome.Cancelled;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                // Exception types not listed propagate out of RunAsync with no record written; the
                // finally block still clears the flag.
                outcome = CleaningRunOutcome.Failed;
            }

            // With no result, because the run was cancelled or failed, all counts are 0, and a
            // failure records exactly one hard error.
            var record = new CleaningRunRecord(
                Guid.NewGuid().ToString("N"), started, _utcNow(), trigger, outcome,
                settings.MinimumAgeDays, result?.DeletedFiles ?? 0, result?.DeletedDirectories ?? 0,
                result?.ReclaimedBytes ?? 0, result?.KeptRecentFiles ?? 0,
                result?.SkippedItems ?? 0, outcome == CleaningRunOutcome.Failed ? 1 : result?.HardErrorCount ?? 0);
            lock (_sync)
            {
                // The file is reloaded instead of reused, so a Save that happened during the run
                // keeps its settings.
                var latest = _store.Load();
                _store.Save(latest with { History = latest.History.Append(record).ToArray() }, out _);
                return new(true, null, record);
            }
        }
        finally
        {
            // Clearing the flag in finally releases it on the no-category return and on
            // propagating exceptions alike.
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Yields lazily in a fixed order, one category per set flag, and yields nothing when no flag
    /// is set.
    /// </summary>
    private static IEnumerable<Maintenance.MaintenanceCategory> Categories(CleaningScheduleSettings settings)
    {
        if (settings.UserTemporaryFiles)
        {
            yield return Maintenance.MaintenanceCategory.UserTemporaryFiles;
        }

        if (settings.WindowsTemporaryFiles)
        {
            yield return Maintenance.MaintenanceCategory.WindowsTemporaryFiles;
        }

        if (settings.SentinelCache)
        {
            yield return Maintenance.MaintenanceCategory.SentinelCache;
        }
    }
}
