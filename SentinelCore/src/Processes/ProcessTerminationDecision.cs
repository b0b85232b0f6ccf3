/*
 * Gives the policy decision on ending a process; Blocked is first, so it is the default.
 */
namespace Sentinel.Core.Processes;

public enum ProcessTerminationDecision
{
    Blocked,
    ConfirmationRequired,
    Allowed
}
