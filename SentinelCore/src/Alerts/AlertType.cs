/*
 * Seven alert kinds covering temperatures, memory, disk space, SMART health and processes.
 */
namespace Sentinel.Core.Alerts;

public enum AlertType
{
    CpuTemperature,
    GpuTemperature,
    MemoryUsage,
    DiskFreeSpace,
    SmartHealth,
    ProcessCpuUsage,
    ProcessMemoryUsage
}
