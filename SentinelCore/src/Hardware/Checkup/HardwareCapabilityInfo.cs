/*
 * Immutable records holding GPU and memory details, with nullable measured values and a
 * CapabilitySupport value for each read or control feature.
 */
namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Each reading has a separate read capability and, where present, a control capability, so one can
/// differ from the other.
/// </summary>
public sealed record GpuCapabilityInfo(
    string Manufacturer,
    string Model,
    string DeviceId,
    ulong? VramBytes,
    string DriverVersion,
    double? CoreClockMhz,
    double? MemoryClockMhz,
    double? TemperatureCelsius,
    bool? IsIntegrated,
    CapabilitySupport CanReadCoreClock,
    CapabilitySupport CanReadMemoryClock,
    CapabilitySupport CanReadTemperature,
    CapabilitySupport CanReadFanSpeed,
    CapabilitySupport CanReadPower,
    CapabilitySupport CanControlPowerLimit,
    CapabilitySupport CanControlCoreClock,
    CapabilitySupport CanControlMemoryClock,
    CapabilitySupport CanControlVoltage,
    CapabilitySupport CanControlFan);

public sealed record MemoryModuleCapabilityInfo(
    string DeviceLocator,
    string Manufacturer,
    ulong? CapacityBytes,
    int? ConfiguredSpeedMhz,
    string PartNumber)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, yet still included
    /// in record equality and ToString.
    /// </summary>
    public string SerialNumber { get; init; }
}

public sealed record MemoryCapabilityInfo(
    ulong? TotalPhysicalBytes,
    IReadOnlyList<MemoryModuleCapabilityInfo> Modules);
