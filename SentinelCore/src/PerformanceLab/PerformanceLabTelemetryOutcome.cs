/*
 * Separates a telemetry read that has no samples yet from an outright failure.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabTelemetryOutcome
{
    Success,
    NoSamplesYet,
    Failure
}
