/*
 * Holds the result of reading runtime telemetry over a UTC time range: the window used, thermal
 * observations, alert counts, a stability-evidence flag, a reason and an outcome that defaults to
 * Failure. The two factory methods build the unsuccessful shapes, so callers don't have to repeat
 * every positional argument and always get an empty observation list. The outcome lets callers
 * tell a hard failure apart from a read that simply has no samples yet, since Success is false in
 * both.
 */
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabRuntimeTelemetryResult(
    bool Success,
    DateTime SinceUtc,
    DateTime UntilUtc,
    MonitoringWindow Window,
    IReadOnlyList<PerformanceLabThermalObservation> Observations,
    int AlertCount,
    int CriticalAlertCount,
    bool StabilityEvidenceAvailable,
    string Reason,
    string? Error = null,
    PerformanceLabTelemetryOutcome Outcome = PerformanceLabTelemetryOutcome.Failure)
{
    /// <summary>
    /// Zeroes both alert counts, clears stability evidence and always reports the OneMinute window,
    /// whatever window the caller asked for.
    /// </summary>
    public static PerformanceLabRuntimeTelemetryResult Failure(
        DateTime sinceUtc,
        DateTime untilUtc,
        string reason,
        string? error = null)
        => new(
            Success: false,
            SinceUtc: sinceUtc,
            UntilUtc: untilUtc,
            Window: MonitoringWindow.OneMinute,
            Observations: Array.Empty<PerformanceLabThermalObservation>(),
            AlertCount: 0,
            CriticalAlertCount: 0,
            StabilityEvidenceAvailable: false,
            Reason: reason,
            Error: error,
            Outcome: PerformanceLabTelemetryOutcome.Failure);

    /// <summary>
    /// Unlike Failure, this keeps the caller's window and alert counts while observations stay
    /// empty. Error stays null and Outcome is NoSamplesYet, so this case is not reported as a
    /// failure.
    /// </summary>
    public static PerformanceLabRuntimeTelemetryResult NoSamplesYet(
        DateTime sinceUtc,
        DateTime untilUtc,
        MonitoringWindow window,
        int alertCount,
        int criticalAlertCount,
        string reason)
        => new(
            Success: false,
            SinceUtc: sinceUtc,
            UntilUtc: untilUtc,
            Window: window,
            Observations: Array.Empty<PerformanceLabThermalObservation>(),
            AlertCount: alertCount,
            CriticalAlertCount: criticalAlertCount,
            StabilityEvidenceAvailable: false,
            Reason: reason,
            Outcome: PerformanceLabTelemetryOutcome.NoSamplesYet);
}
