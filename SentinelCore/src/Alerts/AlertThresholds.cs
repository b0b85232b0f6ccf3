/*
 * Groups per-metric alert limits; disk free space uses lower limits, the other five metrics upper
 * limits.
 */
namespace Sentinel.Core.Alerts;

public sealed record AlertThresholds(
    UpperAlertThresholds CpuTemperatureCelsius,
    UpperAlertThresholds GpuTemperatureCelsius,
    UpperAlertThresholds MemoryLoadPercent,
    LowerAlertThresholds DiskFreePercent,
    UpperAlertThresholds ProcessCpuPercent,
    UpperAlertThresholds ProcessWorkingSetBytes);
