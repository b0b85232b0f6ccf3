/*
 * Records bundle one system snapshot with its alerts, diagnostic result, collection errors and
 * optional storage, startup and process data, plus a per-drive capacity figure. FromLocal builds a
 * snapshot from system data alone.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Processes;
using Sentinel.Core.Runtime;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Models;

public sealed record DashboardSnapshot(
    SystemSnapshot System,
    IReadOnlyList<SentinelAlert> ActiveAlerts,
    DiagnosticResult? Diagnostic,
    IReadOnlyList<RuntimeCollectionError> CollectionErrors,
    StorageReadResult? Storage = null,
    StartupScanResult? Startup = null,
    IReadOnlyList<ProcessSnapshot>? Processes = null,
    DateTime? ProcessDataTimestampUtc = null,
    bool IsServiceBacked = false)
{
    public static DashboardSnapshot FromLocal(SystemSnapshot system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Alerts, errors and processes get empty arrays rather than null, so callers can enumerate
        // them directly; Diagnostic, Storage, Startup and the process timestamp stay null, and
        // IsServiceBacked stays false.
        return new DashboardSnapshot(system, Array.Empty<SentinelAlert>(), null, Array.Empty<RuntimeCollectionError>(), Processes: Array.Empty<ProcessSnapshot>());
    }
}

public sealed record DriveSnapshot(string Name, string Label, double TotalGb, double FreeGb, double UsedPercent);
