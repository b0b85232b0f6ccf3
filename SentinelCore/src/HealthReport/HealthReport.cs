/*
 * Builds a health report for a monitoring window. Build first counts the unexpected shutdowns
 * whose restart instant falls inside the current period, then hands that count and both periods to
 * FindingsFor. FindingsFor turns fixed thresholds on the current period's CPU, GPU and memory
 * figures, plus an average-temperature comparison against the previous period, into findings.
 * SummarizeStops and FindingsFor are public and can also be called on their own. The findings list
 * is never empty, because a Calm finding is added when no other rule fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sentinel.Core.CrashJournal;

namespace Sentinel.Core.HealthReport;

public sealed record HealthReport(
    int Days,
    bool ProAllowed,
    bool Restricted,
    DateTime GeneratedUtc,
    HealthPeriod Current,
    HealthPeriod? Previous,
    HealthStopsSummary Stops,
    IReadOnlyList<HealthFinding> Findings);

/// <summary>
/// The three hour counts pair with the three thresholds by number. FindingsFor reads only
/// HoursAbove2 for the CPU and HoursAbove3 for the GPU, and reports the matching threshold as the
/// finding's Second value.
/// </summary>
public sealed record HealthTemperature(
    double? Average,
    double? Maximum,
    DateTime? MaximumAtUtc,
    double? Percentile95,
    double HoursAbove1,
    double HoursAbove2,
    double HoursAbove3,
    int Threshold1,
    int Threshold2,
    int Threshold3);

public sealed record HealthLoad(
    double? AveragePercent,
    double HoursHeavy);

public sealed record HealthMemory(
    double? AveragePercent,
    double? MaximumPercent,
    double HoursHigh);

public sealed record HealthStopsSummary(
    int Total,
    int Bugchecks,
    int Freezes,
    int PowerLosses,
    int Unclassified);

/// <summary>
/// What Value and Second mean depends on Kind. For a peak, Value holds degrees and AtUtc holds the
/// time of the maximum. For a hot finding, Value holds hours and Second holds the threshold. For a
/// trend, Value holds the rise in degrees.
/// </summary>
public sealed record HealthFinding(
    HealthFindingKind Kind,
    HealthFindingTone Tone,
    double Value = 0,
    double Second = 0,
    DateTime? AtUtc = null);

/// <summary>Structured report facts assembled from the aggregate scans.
/// The window bounds are inclusive: an observation at either boundary belongs to the
/// report.</summary>
public static class HealthReportBuilder
{
    /// <summary>
    /// Every threshold below is tested with &gt;=, so a CPU maximum of exactly 95 already counts as
    /// a peak.
    /// </summary>
    public const double CpuPeakCelsius = 95;
    public const double GpuPeakCelsius = 90;
    public const double HotHours = 1;
    public const double MemoryHighHours = 2;
    public const double TrendDegrees = 4;
    /// <summary>Both periods must have been monitored at least this many hours before
    /// their averages are compared for a trend.</summary>
    public const double TrendMinimumHours = 24;

    public static HealthReport Build(
        int days,
        bool proAllowed,
        bool restricted,
        DateTime generatedUtc,
        HealthPeriod current,
        HealthPeriod? previous,
        IReadOnlyList<UnexpectedShutdownRecord> shutdowns)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(shutdowns);
        // Stops are filtered by the current period's bounds only, so shutdowns in the previous
        // period never reach the report.
        var stops = SummarizeStops(shutdowns, current.FromUtc, current.ToUtc);
        return new HealthReport(
            days,
            proAllowed,
            restricted,
            generatedUtc,
            current,
            previous,
            stops,
            FindingsFor(days, current, previous, stops));
    }

    public static HealthStopsSummary SummarizeStops(
        IReadOnlyList<UnexpectedShutdownRecord> shutdowns,
        DateTime fromUtc,
        DateTime toUtc)
    {
        // Window membership follows the journal record's restart instant.
        var inRange = shutdowns.Where(record => record.RestartUtc >= fromUtc && record.RestartUtc <= toUtc).ToArray();

        // ForcedPowerOff and Unknown are merged into Unclassified. Total is the length of the
        // filtered array, so it counts every in-range record whatever its kind.
        return new HealthStopsSummary(
            inRange.Length,
            Count(inRange, UnexpectedShutdownKind.BugCheck),
            Count(inRange, UnexpectedShutdownKind.Freeze),
            Count(inRange, UnexpectedShutdownKind.PowerLoss),
            Count(inRange, static kind => kind is UnexpectedShutdownKind.ForcedPowerOff or UnexpectedShutdownKind.Unknown));
    }

    public static IReadOnlyList<HealthFinding> FindingsFor(
        int days,
        HealthPeriod current,
        HealthPeriod? previous,
        HealthStopsSummary stops)
    {
        // The order of the checks below fixes the order in which findings appear.
        var findings = new List<HealthFinding>();

        if (stops.Total > 0)
        {
            findings.Add(new HealthFinding(HealthFindingKind.Stops, HealthFindingTone.Warning, stops.Total));
        }

        if (current.Cpu.Maximum is { } cpuPeak && cpuPeak >= CpuPeakCelsius)
        {
            findings.Add(new HealthFinding(HealthFindingKind.CpuPeak, HealthFindingTone.Warning, cpuPeak, 0, current.Cpu.MaximumAtUtc));
        }

        if (current.Cpu.HoursAbove2 >= HotHours)
        {
            findings.Add(new HealthFinding(HealthFindingKind.CpuHot, HealthFindingTone.Warning, current.Cpu.HoursAbove2, current.Cpu.Threshold2));
        }

        if (current.Gpu.Maximum is { } gpuPeak && gpuPeak >= GpuPeakCelsius)
        {
            findings.Add(new HealthFinding(HealthFindingKind.GpuPeak, HealthFindingTone.Warning, gpuPeak, 0, current.Gpu.MaximumAtUtc));
        }

        if (current.Gpu.HoursAbove3 >= HotHours)
        {
            findings.Add(new HealthFinding(HealthFindingKind.GpuHot, HealthFindingTone.Warning, current.Gpu.HoursAbove3, current.Gpu.Threshold3));
        }

        if (current.Memory.HoursHigh >= MemoryHighHours)
        {
            findings.Add(new HealthFinding(HealthFindingKind.MemoryHigh, HealthFindingTone.Warning, current.Memory.HoursHigh));
        }

        // A trend is compared only when both periods have at least 24 monitored hours. A shorter
        // period could give an unrepresentative average.
        if (previous is not null
            && current.HoursMonitored >= TrendMinimumHours
            && previous.HoursMonitored >= TrendMinimumHours)
        {
            // Only rises are flagged; a cooler current period gives a negative value. For example,
            // averages of 62 now and 57.5 before give 4.5, which passes the 4-degree limit and is
            // stored as Value.
            if (Increase(current.Cpu.Average, previous.Cpu.Average) is { } cpuRise && cpuRise >= TrendDegrees)
            {
                findings.Add(new HealthFinding(HealthFindingKind.TrendCpuUp, HealthFindingTone.Warning, cpuRise));
            }

            if (Increase(current.Gpu.Average, previous.Gpu.Average) is { } gpuRise && gpuRise >= TrendDegrees)
            {
                findings.Add(new HealthFinding(HealthFindingKind.TrendGpuUp, HealthFindingTone.Warning, gpuRise));
            }
        }

        var possible = days * 24.0;
        // Coverage counts as low below the smaller of 24 hours and a tenth of the window. For 7
        // days, 168 possible hours give 16.8, so 10 monitored hours is flagged. For 30 days the
        // limit is 24. For 0 days the limit is 0, so only zero samples triggers the finding.
        if (current.Samples == 0 || current.HoursMonitored < Math.Min(TrendMinimumHours, possible * 0.1))
        {
            findings.Add(new HealthFinding(HealthFindingKind.LowCoverage, HealthFindingTone.Info, current.HoursMonitored));
        }

        // LowCoverage counts as a finding here, so a poorly covered window is never reported as
        // Calm.
        if (findings.Count == 0)
        {
            findings.Add(new HealthFinding(HealthFindingKind.Calm, HealthFindingTone.Good));
        }

        return findings;
    }

    /// <summary>
    /// Gives null when either average is missing, which suppresses the trend finding instead of
    /// treating the missing average as zero.
    /// </summary>
    private static double? Increase(double? now, double? before) =>
        now is { } value && before is { } prior ? value - prior : null;

    private static int Count(
        IReadOnlyList<UnexpectedShutdownRecord> records,
        UnexpectedShutdownKind kind) => records
        .Where(record => record.Kind == kind)
        .Count();

    /// <summary>
    /// This overload lets SummarizeStops count several kinds in one bucket.
    /// </summary>
    private static int Count(
        IReadOnlyList<UnexpectedShutdownRecord> records,
        Func<UnexpectedShutdownKind, bool> predicate) => records
        .Where(record => predicate(record.Kind))
        .Count();
}
