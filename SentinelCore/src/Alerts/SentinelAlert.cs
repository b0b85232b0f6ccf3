/*
 * Holds one alert: its observation window, kind, severity, source, optional reading and limit,
 * texts and acknowledgement.
 */
namespace Sentinel.Core.Alerts;

public sealed record SentinelAlert(
    string Id,
    DateTime FirstObserved,
    DateTime LastObserved,
    AlertType Type,
    AlertSeverity Severity,
    string Source,
    double? Value,
    double? Threshold,
    string Unit,
    string Message,
    string RecommendedAction,
    bool IsAcknowledged);
