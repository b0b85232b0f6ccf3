/*
 * Gives the result of a process action, including a refusal or a request for confirmation.
 */
namespace Sentinel.Core.Processes;

public enum ProcessActionStatus
{
    Succeeded,
    Blocked,
    ConfirmationRequired,
    NotFound,
    Failed
}
