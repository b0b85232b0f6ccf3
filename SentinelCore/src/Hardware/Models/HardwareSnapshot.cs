/*
 * Holds one reading of CPU and GPU names, load, frequency, GPU memory and temperatures, each
 * temperature with its source, plus optional power draws set only at initialization.
 */
namespace Sentinel.Core.Hardware.Models;

/// <summary>Instantané matériel normalisé destiné aux KPI et journaux.</summary>
public sealed record HardwareSnapshot(
    string? CpuName,
    double? CpuLoadPercent,
    double? CpuFrequencyMhz,
    SensorReading CpuTemperature,
    string? GpuName,
    double? GpuLoadPercent,
    double? GpuFrequencyMhz,
    double? GpuMemoryUsedMb,
    double? GpuMemoryTotalMb,
    SensorReading GpuTemperature)
{
    public double? CpuPowerWatts { get; init; }
    public double? GpuPowerWatts { get; init; }
}
