using Sentinel.Core.Alerts;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Collection and notification rules in force, with or without Game Mode, and what the system
/// optimisation of the session changed.
/// </summary>
public sealed record GameModePolicy(
    bool IsEnabled,
    DateTime? EnabledAtUtc,
    TimeSpan NonCriticalCollectionInterval,
    TimeSpan CriticalTemperatureCollectionInterval,
    TimeSpan HistoryFlushInterval,
    bool ResourceSafetyAutomaticNotificationsEnabled,
    bool ManualRefreshAvailable,
    AlertSeverity MinimumNotificationSeverity,
    bool PreservesStorageSmartMonitoring,
    bool PreservesWindowsUpdateActiveMonitoring)
{
    public bool SystemOptimizationApplied { get; init; }
    public bool PowerPlanOptimized { get; init; }
    public bool ServicePriorityOptimized { get; init; }
    public string? PreviousPowerPlan { get; init; }
    public string? ActivePowerPlan { get; init; }
    public string? SystemOptimizationMessage { get; init; }
}
