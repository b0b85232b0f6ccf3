/*
 * Reads runtime monitoring samples and alert history for a UTC time range and turns them into
 * Performance Lab thermal observations without changing runtime state. Collect normalizes both
 * bounds to UTC and rejects empty, reversed or over-thirty-day ranges. It picks a monitoring
 * window large enough for the range and filters the samples and alerts back down to the exact
 * bounds. It returns a success, no-samples or failure result, and any exception from the runtime
 * becomes a failure that carries the innermost exception's type and message.
 */
using System.Linq;
using Sentinel.Core.Alerts;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.PerformanceLab;

public sealed class SentinelRuntimePerformanceLabTelemetrySource : IPerformanceLabTelemetrySource
{
    /// <summary>
    /// Passed as the limit to the runtime alert history query, so alert and critical counts are
    /// bounded by what that call returns.
    /// </summary>
    private const int MaximumAlertCount = 500;
    private readonly ISentinelRuntimeController _runtime;

    public SentinelRuntimePerformanceLabTelemetrySource(ISentinelRuntimeController runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public PerformanceLabRuntimeTelemetryResult Collect(DateTime sinceUtc, DateTime untilUtc)
    {
        var since = NormalizeUtc(sinceUtc);
        var until = NormalizeUtc(untilUtc);
        // An equal start and end is rejected too, so a successful result always covers a positive
        // span.
        if (until <= since)
        {
            return PerformanceLabRuntimeTelemetryResult.Failure(
                since,
                until,
                "La periode de telemetrie Performance Lab est invalide.");
        }

        var duration = until - since;
        if (duration > MonitoringWindow.ThirtyDays.ToTimeSpan())
        {
            return PerformanceLabRuntimeTelemetryResult.Failure(
                since,
                until,
                "La periode demandee depasse la fenetre maximale de 30 jours.");
        }

        // The window only sets how much history the runtime returns, and the Where clause below
        // trims samples to the exact requested bounds.
        var window = ResolveWindow(duration);
        try
        {
            // Samples that share a timestamp after UTC normalization are collapsed to the last one
            // in source order, then sorted ascending, so observation timestamps are strictly
            // increasing.
            var samples = _runtime.GetMonitoringSamples(window)
                .Select(sample => sample with { Timestamp = NormalizeUtc(sample.Timestamp) })
                .Where(sample => sample.Timestamp >= since && sample.Timestamp <= until)
                .GroupBy(sample => sample.Timestamp)
                .Select(group => group.Last())
                .OrderBy(sample => sample.Timestamp)
                .ToArray();

            // Alerts are kept by LastObserved only, so an alert first seen before the start but
            // still seen inside the range is counted.
            var alerts = _runtime.GetAlertHistory(since, MaximumAlertCount)
                .Select(alert => alert with
                {
                    FirstObserved = NormalizeUtc(alert.FirstObserved),
                    LastObserved = NormalizeUtc(alert.LastObserved)
                })
                .Where(alert => alert.LastObserved >= since && alert.LastObserved <= until)
                .OrderBy(alert => alert.LastObserved)
                .ToArray();

            var criticalCount = alerts.Count(alert => alert.Severity == AlertSeverity.Critical);
            // When there are no samples, the alert totals are still reported with the no-samples
            // result.
            if (samples.Length == 0)
            {
                return PerformanceLabRuntimeTelemetryResult.NoSamplesYet(
                    since,
                    until,
                    window,
                    alerts.Length,
                    criticalCount,
                    "Aucun echantillon runtime Sentinel dans la periode demandee.");
            }

            // The critical flag goes only on the final observation, and only when at least one
            // critical alert exists. Stability failure is always false because no stability
            // evidence is collected here.
            var observations = samples.Select((sample, index) => new PerformanceLabThermalObservation(
                    sample.Timestamp,
                    sample.CpuTemperatureC,
                    sample.GpuTemperatureC,
                    CriticalAlertObserved: criticalCount > 0 && index == samples.Length - 1,
                    StabilityFailureObserved: false,
                    sample.GpuLoadPercent))
                .ToArray();

            return new PerformanceLabRuntimeTelemetryResult(
                Success: true,
                SinceUtc: since,
                UntilUtc: until,
                Window: window,
                Observations: observations,
                AlertCount: alerts.Length,
                CriticalAlertCount: criticalCount,
                StabilityEvidenceAvailable: false,
                Reason: criticalCount == 0
                    ? "Telemetrie et alertes runtime Sentinel collectees en lecture seule."
                    : "Telemetrie runtime collectee ; au moins une alerte critique Sentinel est presente.",
                Outcome: PerformanceLabTelemetryOutcome.Success);
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost exception, so a wrapped runtime error is
            // reported by its own type name and message.
            var details = ex.GetBaseException();
            return PerformanceLabRuntimeTelemetryResult.Failure(
                since,
                until,
                "La collecte runtime Sentinel a echoue.",
                $"{details.GetType().Name}: {details.Message}");
        }
    }

    /// <summary>
    /// Checks the windows in ascending order and returns the first whose span is at least the
    /// duration. A duration larger than OneHour's span but within SixHours' span yields SixHours,
    /// and anything beyond SevenDays falls through to ThirtyDays.
    /// </summary>
    internal static MonitoringWindow ResolveWindow(TimeSpan duration)
    {
        if (duration <= MonitoringWindow.OneMinute.ToTimeSpan())
        {
            return MonitoringWindow.OneMinute;
        }

        if (duration <= MonitoringWindow.FiveMinutes.ToTimeSpan())
        {
            return MonitoringWindow.FiveMinutes;
        }

        if (duration <= MonitoringWindow.ThirtyMinutes.ToTimeSpan())
        {
            return MonitoringWindow.ThirtyMinutes;
        }

        if (duration <= MonitoringWindow.OneHour.ToTimeSpan())
        {
            return MonitoringWindow.OneHour;
        }

        if (duration <= MonitoringWindow.SixHours.ToTimeSpan())
        {
            return MonitoringWindow.SixHours;
        }

        if (duration <= MonitoringWindow.OneDay.ToTimeSpan())
        {
            return MonitoringWindow.OneDay;
        }

        if (duration <= MonitoringWindow.SevenDays.ToTimeSpan())
        {
            return MonitoringWindow.SevenDays;
        }

        return MonitoringWindow.ThirtyDays;
    }

    /// <summary>
    /// Local values are converted to UTC, but Unspecified values are only relabelled as UTC with
    /// their clock time left unchanged.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }
}
