namespace Sentinel.Core.HealthReport;

/// <summary>Average and maximum of a sensor for one calendar day (UTC).</summary>
public sealed record HealthDay(DateTime Day, double Hours, double? CpuAverage, double? CpuMaximum,
                               double? GpuAverage, double? GpuMaximum);

/// <summary>Unexpected stops during the period — the actual numbers, not deductions.</summary>
public sealed record HealthStopsSummary(int Total, int BugChecks, int Freezes, int PowerLosses, int Others);

/// <summary>One period: both sensors, the load, the memory trend and each day.</summary>
public sealed record HealthPeriod(
    DateTime FromUtc, DateTime ToUtc,
    long Samples, double HoursMonitored, int DaysWithData,
    DateTime? FirstSampleUtc, DateTime? LastSampleUtc,
    HealthTemperature Cpu, HealthTemperature Gpu,
    HealthLoad CpuLoad, HealthLoad GpuLoad,
    HealthMemory Memory,
    IReadOnlyList<HealthDay> Days);

/// <summary>
/// The consolidated health report. Data first: the raw numbers over the whole
/// period plus each calendar day. The verdicts are secondary and transparent —
/// each one says what it bases them on and the table says which ones were cut.
/// </summary>
public sealed record HealthReport(
    int Days,
    bool ProAllowed,
    bool Restricted,
    DateTime GeneratedUtc,
    HealthPeriod Current,
    HealthPeriod Previous,
    HealthStopsSummary Stops,
    IReadOnlyList<HealthFinding> Findings);
