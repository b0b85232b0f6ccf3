namespace Sentinel.Core.Startup
{
    /// <summary>
    /// Décrit une tâche planifiée.
    /// </summary>
    public sealed record ScheduledTaskInfo(
        string Path,
        string Name,
        bool Enabled,
        string? Executable,
        string? Arguments,
        string? UserId,
        bool HighestPrivileges,
        bool OnLogon,
        bool OnBoot);
}
