/*
 * Immutable records that carry hardware checkup results: motherboard identity with fan-control and
 * tuning support levels, sensor counts by kind, telemetry details built around a HardwareSnapshot,
 * and fan read and control support for cooling. Being records, they compare by value and can be
 * copied with changes through with-expressions.
 */
using Sentinel.Core.Hardware.Models;

namespace Sentinel.Core.Hardware.Checkup;

public sealed record MotherboardCapabilityInfo(
    string Manufacturer,
    string Model,
    string BiosVersion,
    DateTime? BiosReleaseDate,
    string Chipset,
    CapabilitySupport FanControlCapability,
    CapabilitySupport TuningCapability)
{
    /// <summary>
    /// Kept out of the positional parameters, so callers need not supply it; it is set only through
    /// an object initializer or with-expression and stays null otherwise.
    /// </summary>
    public string? SerialNumber { get; init; }
}

public sealed record HardwareSensorSummary(
    int SensorCount,
    int TemperatureSensorCount,
    int FanSensorCount,
    int PowerSensorCount,
    int ClockSensorCount,
    bool CpuTemperatureAvailable,
    IReadOnlyList<string> GpusWithTemperature,
    bool MotherboardTemperatureAvailable);

public sealed record HardwareTelemetryCapabilityInfo(
    HardwareSnapshot Snapshot,
    int AdditionalTemperatureSensorCount,
    int FanSensorCount,
    int PowerSensorCount,
    int AdditionalClockSensorCount,
    bool MotherboardTemperatureAvailable,
    int DetectablePumpCount,
    IReadOnlyList<string> DetectedControllers,
    CapabilitySupport FanControlCapability);

public sealed record CoolingCapabilityInfo(
    int ReadableFanCount,
    int DetectablePumpCount,
    IReadOnlyList<string> DetectedControllers,
    CapabilitySupport CanReadFans,
    CapabilitySupport CanControlFans);
