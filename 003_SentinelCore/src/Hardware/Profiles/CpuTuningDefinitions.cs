namespace Sentinel.Core.Hardware.Profiles;

/// <summary>
/// Null on any CPU setting reads as "not specified"; the record gives no default, so consumers must
/// decide whether null means leave unchanged.
/// </summary>
public sealed record CpuTuningDefinition(
    double? FrequencyOffsetMhz,
    double? VoltageOffsetMillivolts)
{
    public double? PackagePowerTrackingWatts { get; init; }

    public double? ThermalDesignCurrentAmps { get; init; }

    public double? ElectricalDesignCurrentAmps { get; init; }
}

public sealed record GpuTuningDefinition(
    double? CoreClockOffsetMhz,
    double? MemoryClockOffsetMhz,
    double? VoltageOffsetMillivolts);

public sealed record PowerTuningDefinition(
    double? PowerLimitPercent);

public sealed record FanTuningDefinition(
    string ValidatedStrategyId);

/// <summary>
/// Groups all four tuning areas; every section is a required constructor argument.
/// </summary>
public sealed record SentinelValidatedTuning(
    CpuTuningDefinition Cpu,
    GpuTuningDefinition Gpu,
    PowerTuningDefinition Power,
    FanTuningDefinition Fans);

/// <summary>
/// Pairs the validated settings with their status.
/// </summary>
public sealed record SentinelProfileTuningDefinition(
    SentinelTuningStatus Status,
    SentinelValidatedTuning? ValidatedTuning = null);
