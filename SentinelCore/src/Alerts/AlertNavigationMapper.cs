/*
 * Maps an alert to a home navigation target. The alert type decides first. Only types missing from
 * the switch fall back to case-insensitive keyword matching on Source, which checks fan keywords
 * before game-mode ones and otherwise ends at the general Monitoring view.
 */
namespace Sentinel.Core.Alerts;

/// <summary>
/// Traduit une alerte Sentinel en destination de navigation.
/// </summary>
public static class AlertNavigationMapper
{
    public static HomeNavigationTarget Resolve(SentinelAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);

        // Unlisted types yield null here, so the source text is examined instead.
        var byType = alert.Type switch
        {
            AlertType.CpuTemperature => HomeNavigationTarget.MonitoringCpu,
            AlertType.GpuTemperature => HomeNavigationTarget.MonitoringGpu,
            AlertType.MemoryUsage => HomeNavigationTarget.MonitoringRam,
            AlertType.DiskFreeSpace => HomeNavigationTarget.Storage,
            AlertType.SmartHealth => HomeNavigationTarget.Storage,
            AlertType.ProcessCpuUsage => HomeNavigationTarget.Processes,
            AlertType.ProcessMemoryUsage => HomeNavigationTarget.Processes,
            _ => (HomeNavigationTarget?)null
        };

        if (byType is not null)
        {
            return byType.Value;
        }

        // A null source behaves as empty, matches no keyword, and ends at Monitoring.
        var source = alert.Source ?? string.Empty;

        // Matching is by substring, so any source containing "fan" anywhere lands here, ahead of
        // the game-mode check.
        if (source.Contains("ventilateur", StringComparison.OrdinalIgnoreCase)
            || source.Contains("fan", StringComparison.OrdinalIgnoreCase))
        {
            return HomeNavigationTarget.Ventilateurs;
        }

        if (source.Contains("gameboost", StringComparison.OrdinalIgnoreCase)
            || source.Contains("mode jeu", StringComparison.OrdinalIgnoreCase)
            || source.Contains("game mode", StringComparison.OrdinalIgnoreCase))
        {
            return HomeNavigationTarget.GameMode;
        }

        return HomeNavigationTarget.Monitoring;
    }
}
