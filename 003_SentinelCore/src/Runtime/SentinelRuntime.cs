using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;
using Sentinel.Core.Storage;
using Sentinel.Core.Startup;

namespace Sentinel.Core.Runtime;

/// <summary>
/// One failed collection step; Component names the step that failed and Error holds its message, so
/// a cycle can report partial failure.
/// </summary>
public sealed record RuntimeCollectionError(DateTime TimestampUtc, string Component, string Error);

/// <summary>
/// One collection cycle's results. Each nullable timestamp pairs with the flag before it.
/// </summary>
public sealed record SentinelRuntimeSnapshot(
    DateTime TimestampUtc,
    SystemSnapshot System,
    IReadOnlyList<ProcessSnapshot> Processes,
    StorageReadResult Storage,
    StartupScanResult Startup,
    IReadOnlyList<SentinelAlert> ActiveAlerts,
    DiagnosticResult Diagnostic,
    GameModePolicy GameMode,
    bool NonCriticalDataRefreshed,
    DateTime? NonCriticalDataTimestampUtc,
    bool HistoryPersisted,
    DateTime? HistoryPersistedUtc,
    IReadOnlyList<RuntimeCollectionError> Errors);
