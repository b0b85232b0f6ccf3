using System.Text.Json;
using Sentinel.Core.Alerts;

namespace Sentinel.Core.History;

/// <summary>
/// Stockage local minimal et volontaire des evenements critiques, journaux de
/// diagnostic et minimums/maximums journaliers de temperature.
/// </summary>
public sealed record HistoryEvent(
  long Id,
  DateTime TimestampUtc,
  string Category,
  AlertSeverity Severity,
  string Source,
  string Message,
  string DetailsJson);

/// <summary>
/// One maintenance operation with its outcome, stored next to the alert and diagnostic history.
/// </summary>
public sealed record MaintenanceEvent(
  long Id,
  DateTime TimestampUtc,
  string Operation,
  string Outcome,
  string Details);

/// <summary>
/// Rows removed per table by a single purge; zero means nothing in that table matched.
/// </summary>
public sealed record HistoryPurgeResult(
  int AlertsDeleted,
  int DiagnosticsDeleted,
  int TemperatureDaysDeleted,
  int EventsDeleted,
  int MaintenanceEventsDeleted);
