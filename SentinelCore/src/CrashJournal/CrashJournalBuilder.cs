/*
 * Turns Windows restart evidence into unexpected-shutdown records, returned newest first. Build
 * walks the restarts oldest first. It pairs each restart with the nearest unclaimed notice and bug
 * check near it and reads monitoring samples from the half hour before it. From the notice and the
 * latest sample it derives a last-alive time, which drives the classification, the telemetry
 * summary and the signal window. The sets of claimed indexes persist across the loop, so each
 * notice or bug check attaches to at most one restart.
 */
using System.Globalization;

namespace Sentinel.Core.CrashJournal;

public static class CrashJournalBuilder
{
    /// <summary>
    /// An event may pair with a restart if it falls from 10 seconds before to 3 minutes after it,
    /// both ends inclusive.
    /// </summary>
    public static readonly TimeSpan CompanionWindowBefore = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan CompanionWindowAfter = TimeSpan.FromMinutes(3);
    /// <summary>
    /// A gap from last alive to restart of 120 seconds to 30 minutes, inclusive, counts as a
    /// freeze.
    /// </summary>
    public static readonly TimeSpan FreezeThreshold = TimeSpan.FromSeconds(120);
    public static readonly TimeSpan FreezeLimit = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan SampleLookback = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan TelemetryWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SignalWindow = TimeSpan.FromMinutes(15);
    public const int MaximumSignalsPerRecord = 12;

    /// <summary>
    /// Added to every upper bound on sample and last-alive times; at zero, nothing later than the
    /// bound itself is accepted.
    /// </summary>
    private static readonly TimeSpan SampleTolerance = TimeSpan.Zero;

    /// <summary>
    /// The id is precise only to the second, so two restarts in the same second get the same id.
    /// </summary>
    public static string IdFor(DateTime restartUtc)
        => "K41-" + restartUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    public static IReadOnlyList<UnexpectedShutdownRecord> Build(
        WindowsCrashEvidence evidence,
        Func<DateTime, DateTime, IReadOnlyList<Monitoring.MonitoringSample>> readSamples,
        IReadOnlyList<SentinelActivityWindow> activity)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(readSamples);
        ArgumentNullException.ThrowIfNull(activity);

        // These are indexes into evidence.Notices and evidence.BugChecks. Because restarts are
        // processed oldest first, an earlier restart wins an event that is in range of two
        // restarts.
        var claimedNotices = new HashSet<int>();
        var claimedBugChecks = new HashSet<int>();
        var records = new List<UnexpectedShutdownRecord>();

        foreach (var restart in evidence.Restarts.OrderBy(value => value.TimeUtc))
        {
            var restartUtc = restart.TimeUtc;
            // The time list is projected in source order, so the returned index addresses
            // evidence.Notices directly.
            var noticeIndex = NearestIndex(evidence.Notices.Select(value => value.TimeUtc).ToList(), restartUtc, claimedNotices);
            var notice = noticeIndex >= 0 ? evidence.Notices[noticeIndex] : null;
            var bugCheckIndex = NearestIndex(evidence.BugChecks.Select(value => value.TimeUtc).ToList(), restartUtc, claimedBugChecks);
            var bugCheck = bugCheckIndex >= 0 ? evidence.BugChecks[bugCheckIndex] : null;
            if (noticeIndex >= 0) claimedNotices.Add(noticeIndex);
            if (bugCheckIndex >= 0) claimedBugChecks.Add(bugCheckIndex);

            var samples = ReadSamples(readSamples, restartUtc);
            var lastSample = samples.Count > 0 ? samples[^1] : null;
            var lastAlive = LatestAlive(notice?.LastAliveUtc, lastSample?.Timestamp, restartUtc);
            // A nonzero code on the restart takes precedence over the paired bug check's code;
            // zero means no code.
            var code = restart.BugCheckCode != 0 ? restart.BugCheckCode : bugCheck?.Code ?? 0;
            var describedBugCheck = code != 0 ? BugCheckCatalog.Describe(code) : null;
            // The record counts as a bug check only if the catalog returned a description for the
            // code.
            var kind = Classify(describedBugCheck is not null, restart.LongPowerButtonPress, lastAlive, restartUtc);

            // Parameters are stored only when the array is non-empty; otherwise null.
            records.Add(new UnexpectedShutdownRecord(
                IdFor(restartUtc), restartUtc, lastAlive, kind,
                describedBugCheck?.Code ?? 0, describedBugCheck?.Name,
                bugCheck?.Parameters is { Length: > 0 } ? bugCheck.Parameters : null,
                bugCheck?.DumpPath,
                BuildTelemetry(samples, lastAlive),
                BuildSignals(evidence.Signals, activity, lastAlive, restartUtc)));
        }

        return [.. records.OrderByDescending(value => value.RestartUtc)];
    }

    /// <summary>
    /// Rules apply in order: bug check, long power-button press, Unknown without a last-alive time,
    /// then the gap test. For example, a 5 minute gap gives Freeze, while 90 seconds or 45 minutes
    /// gives PowerLoss.
    /// </summary>
    internal static UnexpectedShutdownKind Classify(
        bool hasBugCheck, bool longPowerButtonPress, DateTime? lastAliveUtc, DateTime restartUtc)
    {
        if (hasBugCheck) return UnexpectedShutdownKind.BugCheck;
        if (longPowerButtonPress) return UnexpectedShutdownKind.ForcedPowerOff;
        if (lastAliveUtc is null) return UnexpectedShutdownKind.Unknown;
        var gap = restartUtc - lastAliveUtc.Value;
        return gap >= FreezeThreshold && gap <= FreezeLimit
            ? UnexpectedShutdownKind.Freeze
            : UnexpectedShutdownKind.PowerLoss;
    }

    /// <summary>
    /// Requests the 30 minutes up to the restart, filters the upper bound again and sorts
    /// ascending, so the last element is the latest sample. The listed exception types yield an
    /// empty list, leaving the record without telemetry; other exceptions propagate.
    /// </summary>
    private static IReadOnlyList<Monitoring.MonitoringSample> ReadSamples(
        Func<DateTime, DateTime, IReadOnlyList<Monitoring.MonitoringSample>> readSamples, DateTime restartUtc)
    {
        try
        {
            return [.. readSamples(restartUtc - SampleLookback, restartUtc + SampleTolerance)
                .Where(sample => sample.Timestamp <= restartUtc + SampleTolerance)
                .OrderBy(sample => sample.Timestamp)];
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or History.NativeSqliteException)
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the later of the two candidates, ignoring any that fall after the restart; null if
    /// neither qualifies.
    /// </summary>
    private static DateTime? LatestAlive(DateTime? noticeAlive, DateTime? sampleTime, DateTime restartUtc)
    {
        DateTime? result = null;
        var limit = restartUtc + SampleTolerance;
        foreach (var candidate in new[] { noticeAlive, sampleTime })
        {
            if (candidate is null || candidate.Value > limit) continue;
            if (result is null || candidate.Value > result.Value) result = candidate;
        }
        return result;
    }

    /// <summary>
    /// Null when there is no last-alive time or no sample in the ten minutes up to it. The current
    /// values come from the newest sample in that window, and the maxima cover every sample in it.
    /// </summary>
    private static CrashTelemetry? BuildTelemetry(IReadOnlyList<Monitoring.MonitoringSample> samples, DateTime? lastAlive)
    {
        if (lastAlive is null) return null;
        var alive = lastAlive.Value;
        var window = samples.Where(sample => sample.Timestamp >= alive - TelemetryWindow && sample.Timestamp <= alive + SampleTolerance).ToArray();
        if (window.Length == 0) return null;
        var last = window[^1];
        return new CrashTelemetry(
            window.Length, last.Timestamp,
            Finite(last.CpuLoadPercent), Finite(last.CpuTemperatureC),
            Finite(last.GpuLoadPercent), Finite(last.GpuTemperatureC),
            Finite(last.MemoryLoadPercent),
            MaxOf(window, sample => sample.CpuTemperatureC), MaxOf(window, sample => sample.GpuTemperatureC),
            MaxOf(window, sample => sample.CpuLoadPercent), MaxOf(window, sample => sample.GpuLoadPercent));
    }

    /// <summary>
    /// The window runs from 15 minutes before last alive (or the restart) up to the restart.
    /// Signals with equal kind, detail and whole second collapse to the first one. Activity windows
    /// covering the anchor are added at their start time, which may be earlier than the window.
    /// Only the latest 12 are kept.
    /// </summary>
    private static IReadOnlyList<CrashSignal> BuildSignals(
        IReadOnlyList<CrashSignal> signals, IReadOnlyList<SentinelActivityWindow> activity,
        DateTime? lastAlive, DateTime restartUtc)
    {
        var anchor = lastAlive ?? restartUtc;
        var from = anchor - SignalWindow;
        var selected = signals
            .Where(signal => signal.TimeUtc >= from && signal.TimeUtc <= restartUtc)
            .GroupBy(signal => (signal.Kind, signal.Detail, Second: signal.TimeUtc.Ticks / TimeSpan.TicksPerSecond))
            .Select(group => group.First())
            .ToList();
        foreach (var window in activity)
            if (window.StartUtc <= anchor && anchor <= window.EndUtc)
                selected.Add(new CrashSignal(window.StartUtc, CrashSignalKind.SentinelHardwareTest, window.Name));
        return [.. selected.OrderBy(signal => signal.TimeUtc).TakeLast(MaximumSignalsPerRecord)];
    }

    /// <summary>
    /// Returns the unused index with the smallest absolute offset inside the companion window, or
    /// -1 if there is none. For a restart at T, T+4s beats T-5s, and T-12s is out of range. On a
    /// tie, the strict comparison keeps the lower index.
    /// </summary>
    private static int NearestIndex(IReadOnlyList<DateTime> times, DateTime restartUtc, HashSet<int> used)
    {
        var best = -1;
        var bestDistance = TimeSpan.MaxValue;
        for (var index = 0; index < times.Count; index++)
        {
            if (used.Contains(index)) continue;
            var offset = times[index] - restartUtc;
            if (offset < -CompanionWindowBefore || offset > CompanionWindowAfter) continue;
            var distance = offset.Duration();
            if (distance < bestDistance) { best = index; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Turns NaN and infinities into null.
    /// </summary>
    private static double? Finite(double? value)
        => value is { } present && double.IsFinite(present) ? present : null;

    /// <summary>
    /// Skips null and non-finite readings; null if none remain.
    /// </summary>
    private static double? MaxOf(IEnumerable<Monitoring.MonitoringSample> samples, Func<Monitoring.MonitoringSample, double?> selector)
    {
        double? result = null;
        foreach (var sample in samples)
            if (Finite(selector(sample)) is { } value && (result is null || value > result.Value)) result = value;
        return result;
    }
}
