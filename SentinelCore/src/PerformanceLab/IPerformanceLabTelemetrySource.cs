/*
 * Abstracts collecting runtime telemetry for the span between two UTC times.
 */
namespace Sentinel.Core.PerformanceLab;

public interface IPerformanceLabTelemetrySource
{
    PerformanceLabRuntimeTelemetryResult Collect(DateTime sinceUtc, DateTime untilUtc);
}
