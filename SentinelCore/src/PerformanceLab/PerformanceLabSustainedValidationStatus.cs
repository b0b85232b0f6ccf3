/*
 * Lists the states of a sustained validation run of a candidate.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabSustainedValidationStatus
{
    Running,
    CandidateVerified,
    Failed,
    RecoveryRequired,
    Refused
}
