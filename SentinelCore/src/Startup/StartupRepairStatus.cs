/*
 * Gives the results of repairing a startup entry, including when no candidate or several
 * candidates are found.
 */
namespace Sentinel.Core.Startup;

public enum StartupRepairStatus
{
    Repaired,
    NoCandidate,
    Ambiguous,
    Unsupported,
    SourceChanged,
    RequiresAdministrator,
    Failed
}
