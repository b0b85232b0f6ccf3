/*
 * Holds the automatic calibration vocabulary: which control is tuned, the search phase, overall
 * run status, each control's outcome, and whether a stored result exists and is valid.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabCandidateControl
{
    GpuCoreClockOffset,
    GpuMemoryClockOffset,
    PowerLimit,
    CpuPackagePowerTracking,
    CpuThermalDesignCurrent,
    CpuElectricalDesignCurrent
}

public enum PerformanceLabAutoCalibrationSearchPhase
{
    Growing,
    Refining
}

public enum PerformanceLabAutoCalibrationStatus
{
    Running,
    Completed,
    CompletedNoTuning,
    CompletedPartial,
    RecoveryRequired,
    Cancelled,
    Refused,
    Failed
}

public enum PerformanceLabAutoCalibrationControlOutcome
{
    NotAttempted,
    BoundReached,
    Failed,
    Converged,
    ProviderRejected
}

/// <summary>
/// Has the same three members as the other store-status enums, but each is a separate type with no
/// implicit conversion.
/// </summary>
public enum PerformanceLabAutoCalibrationStoreStatus
{
    Missing,
    Valid,
    Invalid
}
