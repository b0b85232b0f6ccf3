/*
 * Gives the reason GPU load evidence was judged sufficient or not.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabGpuLoadEvidenceReasonCode
{
    Sufficient,
    InsufficientObservationWindow,
    AwaitingFreshSample,
    InsufficientLoad
}
