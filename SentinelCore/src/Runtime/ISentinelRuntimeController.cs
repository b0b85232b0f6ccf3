/*
 * Abstracts the runtime: collecting snapshots and returning the last one, reading monitoring
 * samples per window, reading or switching the game mode policy, and acknowledging and listing
 * alerts.
 */
namespace Sentinel.Core.Runtime;

public interface ISentinelRuntimeController
{
    SentinelRuntimeSnapshot Collect(DateTime? nowUtc = null, bool forceNonCriticalRefresh = false);

    SentinelRuntimeSnapshot GetLastSnapshot();

    IReadOnlyList<Sentinel.Core.Monitoring.MonitoringSample> GetMonitoringSamples(
        Sentinel.Core.Monitoring.MonitoringWindow window);

    Sentinel.Core.GameMode.GameModePolicy GetGameModePolicy();

    Sentinel.Core.GameMode.GameModePolicy SetGameMode(bool enabled);

    bool AcknowledgeAlert(string alertId);

    /// <summary>
    /// Returns alerts from sinceUtc onward, capped at the number given by limit.
    /// </summary>
    IReadOnlyList<Sentinel.Core.Alerts.SentinelAlert> GetAlertHistory(DateTime sinceUtc, int limit);
}
