/*
 * Immutable records that group the memory, CPU and GPU alert thresholds chosen for one machine,
 * each with a display name.
 */
namespace Sentinel.Core.Alerts;

public sealed record MemoryAlertProfile(
    string Name,
    double NominalCapacityGb,
    UpperAlertThresholds SystemLoadPercent,
    UpperAlertThresholds ProcessWorkingSetBytes);

public sealed record ThermalAlertProfile(
    string Name,
    double? MaximumTemperatureCelsius,
    UpperAlertThresholds TemperatureCelsius,
    bool IsHardwareSpecific);

public sealed record AdaptiveAlertProfile(
    MemoryAlertProfile Memory,
    ThermalAlertProfile Cpu,
    ThermalAlertProfile Gpu);
