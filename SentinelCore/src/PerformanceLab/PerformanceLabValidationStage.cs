/*
 * Lists validation stages; BaselineVerified and CandidateVerified are declared last, so numeric
 * comparisons place them after Failed and RecoveryRequired.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabValidationStage
{
    Prepared,
    BaselineCaptured,
    CandidateReady,
    Testing,
    Validated,
    Failed,
    Aborted,
    RecoveryRequired,
    BaselineVerified,
    CandidateVerified
}
