using Sentinel.Core.Hardware.Checkup;

namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Represents the static information about a specific GPU and its control capabilities.
/// </summary>
public sealed record HardwareGpuIdentity(
    string Manufacturer,
    string Model,
    string DeviceId,
    ulong? VramBytes,
    string DriverVersion,
    CapabilitySupport CanReadTemperature,
    CapabilitySupport CanReadPower,
    CapabilitySupport CanControlPowerLimit,
    CapabilitySupport CanControlCoreClock,
    CapabilitySupport CanControlMemoryClock,
    CapabilitySupport CanControlVoltage,
    CapabilitySupport CanControlFan);

/// <summary>
/// Represents the static information about the motherboard.
/// </summary>
public sealed record HardwareMotherboardIdentity(
    string Manufacturer,
    string Model,
    string SerialNumber,
    string BiosVersion,
    DateTime? BiosReleaseDate,
    CapabilitySupport FanControlCapability,
    CapabilitySupport TuningCapability);

/// <summary>
/// Represents static information about an individual memory module (RAM stick).
/// </summary>
public sealed record HardwareMemoryModuleIdentity(
    string Manufacturer,
    string PartNumber,
    string SerialNumber,
    ulong? CapacityBytes,
    int? ConfiguredSpeedMhz);

/// <summary>
/// Represents the aggregate static information of the installed memory.
/// </summary>
public sealed record HardwareMemoryIdentity(
    ulong? TotalPhysicalBytes,
    IReadOnlyList<HardwareMemoryModuleIdentity> Modules);
