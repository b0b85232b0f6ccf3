/*
 * Abstracts gathering stability evidence between two UTC times, optionally narrowed to one
 * workload executable.
 */
namespace Sentinel.Core.PerformanceLab;

public interface IPerformanceLabStabilitySource
{
    PerformanceLabStabilityEvidenceSummary Collect(
        DateTime sinceUtc,
        DateTime untilUtc,
        string? workloadExecutableName = null);
}
