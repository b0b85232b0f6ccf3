/*
 * Groups a CPU name and a GPU name into one immutable record value.
 */
namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabHardwareNames(
    string CpuName,
    string GpuName);
