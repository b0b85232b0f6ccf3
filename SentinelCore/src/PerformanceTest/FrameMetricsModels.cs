/*
 * Holds frame-metric verdicts per metric and overall; only the overall verdict has Mixed and
 * NotEnoughData.
 */
namespace Sentinel.Core.PerformanceTest;

public enum MetricVerdict
{
    Better,
    Worse,
    NoDifference,
    Inconclusive
}

public enum OverallVerdict
{
    Better,
    Worse,
    Mixed,
    NoDifference,
    Inconclusive,
    NotEnoughData
}
