/*
 * Names the nine destinations available for home-screen navigation.
 */
namespace Sentinel.Core.Alerts;

public enum HomeNavigationTarget
{
    Monitoring,
    MonitoringCpu,
    MonitoringGpu,
    MonitoringRam,
    Storage,
    Ventilateurs,
    Processes,
    GameMode,
    CleaningHome
}
