namespace Sentinel.Core.Hardware.Models;

/// <summary>Where a sensor reading came from.</summary>
public enum HardwareMetricSource
{
    Unavailable,
    LibreHardwareMonitor,
    SuperIoFallback
}
