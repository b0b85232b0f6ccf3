namespace Sentinel.Core.Hardware.Profiles;

/// <summary>
/// Null on any CPU setting reads as "not specified", the default; consumers must decide whether null
/// means leave unchanged.
/// </summary>
public sealed record CpuTuningDefinition(
    double? FrequencyOffsetMhz = null,
    double? VoltageOffsetMillivolts = null)
{
    public double? PackagePowerTrackingWatts { get; init; }

    public double? ThermalDesignCurrentAmps { get; init; }

    public double? ElectricalDesignCurrentAmps { get; init; }
}

public sealed record GpuTuningDefinition(
    double? CoreClockOffsetMhz = null,
    double? MemoryClockOffsetMhz = null,
    double? VoltageOffsetMillivolts = null);

public sealed record PowerTuningDefinition(
    double? PowerLimitPercent = null);

public sealed record FanTuningDefinition(
    string ValidatedStrategyId);

/// <summary>
/// Groups all four tuning areas; a section left out is null.
/// </summary>
public sealed record SentinelValidatedTuning(
    CpuTuningDefinition? Cpu = null,
    GpuTuningDefinition? Gpu = null,
    PowerTuningDefinition? Power = null,
    FanTuningDefinition? Fans = null);

/// <summary>
/// Pairs the validated settings with their status.
/// </summary>
public sealed record SentinelProfileTuningDefinition(
    SentinelTuningStatus Status,
    SentinelValidatedTuning? ValidatedTuning = null);
