/*
 * Describes a stepwise GPU progression: the overall run status, the result of each step, and the
 * status of its saved state.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabGpuProgressionStatus
{
    Running,
    StoppedAtBound,
    StoppedOnFailure,
    Cancelled
}

public enum PerformanceLabGpuProgressionStepOutcome
{
    Verified,
    Failed,
    RecoveryRequired,
    Cancelled
}

public enum PerformanceLabGpuProgressionStoreStatus
{
    Missing,
    Valid,
    Invalid
}
