/*
 * Marks progress through an update, which ends in success, rollback or failure.
 */
namespace Sentinel.Core.Updating;

public enum SentinelUpdateCheckpointStatus
{
    Started,
    ServicesStopped,
    BackedUp,
    FilesReplaced,
    ServiceStarted,
    Success,
    RolledBack,
    Failed
}
