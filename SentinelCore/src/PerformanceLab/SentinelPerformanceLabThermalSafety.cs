/*
 * Immutable records pairing thermal limits with timestamped temperature, alert and stability
 * readings.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Either critical temperature may be null, leaving that limit unset.
/// </summary>
public sealed record PerformanceLabThermalGuardrails(
    double? CpuCriticalTemperatureC,
    double? GpuCriticalTemperatureC,
    int MinimumSampleCount,
    TimeSpan MinimumObservationDuration);

/// <summary>
/// GpuLoadPercent defaults to null, so positional construction may omit it.
/// </summary>
public sealed record PerformanceLabThermalObservation(
    DateTime TimestampUtc,
    double? CpuTemperatureC,
    double? GpuTemperatureC,
    bool CriticalAlertObserved,
    bool StabilityFailureObserved,
    double? GpuLoadPercent = null);
