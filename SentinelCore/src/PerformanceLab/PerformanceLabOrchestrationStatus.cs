/*
 * Lists the states that a performance lab orchestration run reports.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabOrchestrationStatus
{
    Ready,
    Running,
    BaselineVerified,
    CandidateVerified,
    Failed,
    RecoveryRequired,
    Refused,
    Cancelled
}
