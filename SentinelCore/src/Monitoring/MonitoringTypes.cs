/*
 * A timestamped metrics sample keeps CPU and GPU readings nullable while memory and network
 * figures are required. An extension converts a MonitoringWindow to a duration.
 */
namespace Sentinel.Core.Monitoring;

public sealed record MonitoringSample(
    DateTime Timestamp,
    double? CpuLoadPercent,
    double? CpuTemperatureC,
    double? CpuFrequencyMhz,
    double? GpuLoadPercent,
    double? GpuTemperatureC,
    double? GpuMemoryUsedMb,
    double? GpuMemoryTotalMb,
    double MemoryLoadPercent,
    double UsedMemoryGb,
    double TotalMemoryGb,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond);

public static class MonitoringWindowExtensions
{
    /// <summary>
    /// The value is read as whole seconds, so a member valued 300 yields five minutes.
    /// </summary>
    public static TimeSpan ToTimeSpan(this MonitoringWindow window) => TimeSpan.FromSeconds((int)window);
}
