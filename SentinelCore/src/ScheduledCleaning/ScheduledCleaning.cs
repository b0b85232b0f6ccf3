namespace Sentinel.Core.ScheduledCleaning;

/// <summary>
/// Pure decisions for unattended cleaning.  There is no timer, no clock read and
/// no I/O in here: the caller owns the application lifecycle, the clock and the
/// user's busy state.  Every function is therefore deterministic and testable in
/// milliseconds with a synthetic clock.
/// </summary>
public static class ScheduledCleaningPolicy
{
    public static readonly TimeSpan QuietStartDuration = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The most recent configured slot that has already started.  The settings are
    /// expressed in local wall-clock time.
    /// </summary>
    public static DateTime? LatestSlot(CleaningScheduleSettings settings, DateTime nowLocal)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A time outside 0..1439 (00:00 to 23:59) yields no slot rather than an exception, so a
        // bad stored value is never due.
        if (settings.TimeMinutes is < 0 or > 1439)
        {
            return null;
        }

        // Wall-clock arithmetic on the local date: if today's slot has not started yet, the daily
        // slot is yesterday's.
        var today = nowLocal.Date.AddMinutes(settings.TimeMinutes);
        return settings.Frequency switch
        {
            CleaningFrequency.Daily => today <= nowLocal ? today : today.AddDays(-1),
            CleaningFrequency.Weekly => WeeklySlot(),
            _ => null,
        };

        DateTime WeeklySlot()
        {
            // Days elapsed since the most recent occurrence of the wanted weekday.
            var offset = ((int)nowLocal.DayOfWeek - (int)settings.Day + 7) % 7;
            var week = nowLocal.Date.AddDays(-offset);
            var candidate = week.AddMinutes(settings.TimeMinutes);
            return candidate <= nowLocal ? candidate : candidate.AddDays(-7);
        }
    }

    /// <summary>
    /// The following configured instant.
    /// </summary>
    public static DateTime? NextSlot(CleaningScheduleSettings settings, DateTime nowLocal)
    {
        var latest = LatestSlot(settings, nowLocal);
        // Adds plain days to the latest slot, so the result stays the same wall-clock time.
        return latest is null
            ? null
            : latest.Value.AddDays(settings.Frequency == CleaningFrequency.Weekly ? 7 : 1);
    }

    /// <summary>
    /// A slot was crossed after activation and no run started at or after that
    /// slot exists.  A cancelled run deliberately does not count.
    /// </summary>
    public static bool IsDue(
        CleaningScheduleSettings settings,
        IReadOnlyList<CleaningRunRecord> history,
        DateTime nowUtc,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(zone);
        if (!settings.Enabled || settings.EnabledSinceUtc is not { } boundary)
        {
            return false;
        }

        // ConvertTimeFromUtc rejects Local-kind values, hence the AsUtc normalization first.
        var now = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(nowUtc), zone);
        var slot = LatestSlot(settings, now);
        if (slot is null)
        {
            return false;
        }

        // Activation closes the past: even a slot that started the same morning but
        // strictly before the save does not count as crossed.
        var activation = TimeZoneInfo.ConvertTimeFromUtc(AsUtc(boundary), zone);
        // Failed runs count as having served the slot; only Cancelled ones leave it due. Runs are
        // compared in local time, like the slot.
        return slot.Value >= activation
            && !history.Any(run => run.Outcome != CleaningRunOutcome.Cancelled
                && TimeZoneInfo.ConvertTimeFromUtc(AsUtc(run.StartedUtc), zone) >= slot.Value);
    }

    /// <summary>
    /// The single arbitration function: activation, subscription, a crossed slot,
    /// no already-started run for it, then the user-facing start rules.
    /// </summary>
    public static ScheduledCleaningVerdict Evaluate(
        CleaningScheduleSettings settings,
        IReadOnlyList<CleaningRunRecord> history,
        DateTime nowUtc,
        TimeZoneInfo zone,
        bool proAllowed,
        bool? safeToRun,
        TimeSpan sinceStart,
        bool busy)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.Enabled)
        {
            return ScheduledCleaningVerdict.Disabled;
        }

        if (!proAllowed)
        {
            return ScheduledCleaningVerdict.NotPro;
        }

        // Disabled and NotPro are reported before NotDue; the busy, quiet-start and game checks
        // only apply once a slot is actually owed.
        if (!IsDue(settings, history, nowUtc, zone))
        {
            return ScheduledCleaningVerdict.NotDue;
        }

        if (busy)
        {
            return ScheduledCleaningVerdict.Busy;
        }

        if (sinceStart < QuietStartDuration)
        {
            return ScheduledCleaningVerdict.WaitForQuietStart;
        }

        // An unknown game state (null) is treated as unsafe.
        return safeToRun == true ? ScheduledCleaningVerdict.RunNow : ScheduledCleaningVerdict.WaitForGameToEnd;
    }

    /// <summary>
    /// Unspecified kind is treated as local time by ToUniversalTime.
    /// </summary>
    private static DateTime AsUtc(DateTime time) =>
        time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);
}

/// <summary>
/// Outcome of a schedule save.  On failure <see cref="File"/> holds the unchanged
/// current file.
/// </summary>
public sealed record ScheduledCleaningSaveResult(bool Success, string? ErrorCode, ScheduledCleaningFile File);

/// <summary>
/// Outcome of a cleaning run request.
/// </summary>
public sealed record ScheduledCleaningRunResult(bool Started, string Reason, CleaningRunRecord? Record)
{
    public const string AlreadyRunning = "already-running";
    public const string NoCategory = "no-category";
}
