/*
 * Names the kinds of instability signal that are gathered, and declares an internal reader that
 * returns Windows events within a UTC time range.
 */
namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabStabilitySignalKind
{
    WheaHardwareError,
    DisplayDriverRecovery,
    KernelPowerFailure,
    BugCheck,
    LiveKernelEvent,
    WorkloadCrash,
    WorkloadHang
}

internal interface IPerformanceLabWindowsEventReader
{
    IReadOnlyList<PerformanceLabWindowsEvent> Read(DateTime sinceUtc, DateTime untilUtc);
}
