/*
 * Classifies startup entries by estimated impact, by whether they apply to one user or all users,
 * and by where they are registered.
 */
namespace Sentinel.Core.Startup;

public enum StartupImpactLevel
{
    Unknown,
    Low,
    Medium,
    High,
    Critical
}

public enum StartupItemScope
{
    CurrentUser,
    AllUsers
}

public enum StartupItemSource
{
    RegistryRun,
    RegistryRunOnce,
    StartupFolder,
    ScheduledTask,
    Service
}
