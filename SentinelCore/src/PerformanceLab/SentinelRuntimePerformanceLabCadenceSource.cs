/*
 * Estimates how often the Service really samples by reading monitoring history for one fixed
 * window and averaging the gaps between distinct timestamps. The one public method checks the
 * configured target first, then reads samples from the runtime controller. After that it runs a
 * chain of guards, and each guard returns a failed result with a reason. Only then does it compare
 * the measured mean with the target. The effective interval is the slower of the two, so a
 * configured value never makes the cadence look faster than what was observed.
 */
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Mesure la cadence effective du Service à partir du seul contrat runtime stable Sentinel.
/// L'intervalle brut de configuration reste une cible : il n'impose jamais, à lui seul, une cadence runtime.
/// </summary>
public sealed class SentinelRuntimePerformanceLabCadenceSource : IPerformanceLabRuntimeCadenceSource
{
    private readonly ISentinelRuntimeController _runtime;
    /// <summary>
    /// Window passed to the controller on every read. It defaults to OneMinute.
    /// </summary>
    private readonly MonitoringWindow _window;

    public SentinelRuntimePerformanceLabCadenceSource(
        ISentinelRuntimeController runtime,
        MonitoringWindow window = MonitoringWindow.OneMinute)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _window = window;
    }

    public PerformanceLabRuntimeCadenceResult MeasureEffectiveInterval(TimeSpan configuredInterval)
    {
        // Zero or negative targets are rejected before any runtime call is made.
        if (configuredInterval <= TimeSpan.Zero)
        {
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "L'intervalle cible configure doit etre strictement positif.");
        }

        IReadOnlyList<MonitoringSample> samples;
        try
        {
            samples = _runtime.GetMonitoringSamples(_window);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions, so Error names the innermost type and
            // its message.
            var baseException = ex.GetBaseException();
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "Lecture de l'historique de surveillance Sentinel impossible pour mesurer la cadence runtime.",
                Error: $"{baseException.GetType().Name}: {baseException.Message}");
        }

        // Timestamps are converted to UTC and made distinct, so duplicate timestamps don't add
        // zero-length gaps that would pull the average down.
        var timestamps = samples
            .Select(sample => sample.Timestamp.ToUniversalTime())
            .Distinct()
            .OrderBy(timestamp => timestamp)
            .ToArray();
        // At least two distinct timestamps are needed to form a single gap.
        if (timestamps.Length < 2)
        {
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "Cadence runtime Sentinel pas encore mesurable : historique de surveillance insuffisant. Reessayez une fois que le Service aura collecte davantage d'echantillons.");
        }

        var firstTimestamp = timestamps[0];
        // Only the first and last timestamps are used, because the mean of the consecutive gaps
        // equals the total span divided by the number of gaps.
        var spanTicks = (timestamps[^1] - firstTimestamp).Ticks;
        if (spanTicks <= 0L)
        {
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "Cadence runtime Sentinel pas encore mesurable : les horodatages distincts disponibles ne couvrent aucune duree positive.");
        }

        // Example: timestamps at 0s, 2s and 5s span 5s over 2 gaps, which gives a mean of 2.5s.
        var averageTicks = (double)spanTicks / (timestamps.Length - 1);
        if (!double.IsFinite(averageTicks) || averageTicks <= 0d)
        {
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "Cadence runtime Sentinel pas encore mesurable : la cadence moyenne calculee est invalide.");
        }

        // Casting to long truncates the mean, so a mean below one tick becomes zero, and this
        // second guard catches that case.
        var measuredInterval = TimeSpan.FromTicks((long)averageTicks);
        if (measuredInterval <= TimeSpan.Zero)
        {
            return new PerformanceLabRuntimeCadenceResult(
                Success: false,
                EffectiveInterval: null,
                MeasuredInterval: null,
                Reason: "Cadence runtime Sentinel pas encore mesurable : la cadence moyenne calculee est invalide.");
        }

        // Example: a measured 2.5s against a 2s target yields 2.5s, while a measured 1s yields 2s.
        // The target therefore acts as a floor.
        var effectiveInterval = measuredInterval > configuredInterval ? measuredInterval : configuredInterval;
        return new PerformanceLabRuntimeCadenceResult(
            Success: true,
            EffectiveInterval: effectiveInterval,
            MeasuredInterval: measuredInterval,
            Reason: measuredInterval > configuredInterval
                ? "Cadence runtime mesuree plus lente que la cible configuree ; cadence effective ajustee de facon conservative."
                : "Cadence runtime mesuree conforme ou meilleure que la cible configuree.");
    }
}
