/*
 * Abstracts measuring the effective run interval achieved for a given configured interval.
 */
namespace Sentinel.Core.PerformanceLab;

public interface IPerformanceLabRuntimeCadenceSource
{
    PerformanceLabRuntimeCadenceResult MeasureEffectiveInterval(TimeSpan configuredInterval);
}
