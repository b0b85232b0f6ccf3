namespace Sentinel.Core.Hardware.Models;

/// <summary>Une mesure capteur et sa source.</summary>
public sealed record SensorReading(
    double? Value,
    HardwareMetricSource Source,
    string? SensorName)
{
    /// <summary>
    /// Shared placeholder for a sensor with no value, source or name.
    /// </summary>
    public static SensorReading Unavailable { get; } = new(null, HardwareMetricSource.Unavailable, null);
}
