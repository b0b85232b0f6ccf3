namespace Sentinel.Core.HealthReport;

/// <summary>Average and maximum of a sensor for one calendar day of the report's time zone.</summary>
public sealed record HealthDay(DateTime Day, double Hours, double? CpuAverage, double? CpuMaximum,
                               double? GpuAverage, double? GpuMaximum);

/// <summary>One period: both sensors, the load, the memory trend and each day.</summary>
public sealed record HealthPeriod(
    DateTime FromUtc, DateTime ToUtc,
    long Samples, double HoursMonitored, int DaysWithData,
    DateTime? FirstSampleUtc, DateTime? LastSampleUtc,
    HealthTemperature Cpu, HealthTemperature Gpu,
    HealthLoad CpuLoad, HealthLoad GpuLoad,
    HealthMemory Memory,
    IReadOnlyList<HealthDay> Days);
