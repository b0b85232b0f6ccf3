/*
 * Lists the stages a bootstrapper reports, from stopping the app and service through installing,
 * health checking and relaunching, plus the rollback and failure states.
 */
namespace Sentinel.Core.Updating;

public enum SentinelUpdateBootstrapperStage
{
    Preparing,
    StoppingApp,
    StoppingService,
    Backup,
    InstallingApp,
    InstallingService,
    UpdatingStreamDeck,
    Verifying,
    StartingService,
    HealthCheck,
    RelaunchingApp,
    Completed,
    RollingBack,
    RolledBack,
    Failed
}
