/*
 * Decides whether a series of thermal observations is enough to count as thermal evidence under
 * the guardrails it is given. Evaluate first rejects unusable guardrails via ValidateGuardrails.
 * It then normalizes timestamps to UTC, keeps one observation per instant and orders them. Finally
 * it checks sample count, duration, reading validity, per-device coverage, peak temperatures and
 * alert or stability flags. Every failed check adds a message to a single reason instead of
 * stopping early. Failed builds the empty summary used when no samples are examined.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Évalue si des mesures thermiques suffisent à produire une preuve thermique.
///
/// Ce module n'écrit aucune valeur hardware et ne marque aucun profil
/// utilisateur comme validé.
/// </summary>
public static class PerformanceLabEvidenceEvaluator
{
    /// <summary>Évalue une série de mesures de validation fournie explicitement.</summary>
    public static PerformanceLabEvidenceSummary Evaluate(
        IReadOnlyList<PerformanceLabThermalObservation> observations,
        PerformanceLabThermalGuardrails guardrails,
        DateTime evaluatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(guardrails);

        // The evaluation time is normalized like the sample timestamps, so every time in the
        // summary is UTC.
        var evaluated = NormalizeUtc(evaluatedAtUtc);
        // Guardrails are checked before any sample is looked at, so bad guardrails yield a
        // zero-count failed summary even when samples exist.
        var guardrailFailure = ValidateGuardrails(guardrails);

        if (guardrailFailure is not null)
        {
            return Failed(evaluated, guardrails, guardrailFailure);
        }

        // Normalizing before grouping makes a Local and a Utc value for the same instant one
        // sample. For duplicate instants the last one in input order is kept, e.g. two readings at
        // 10:00:00 keep the second.
        var ordered = observations
            .Select(observation => observation with
            {
                TimestampUtc = NormalizeUtc(observation.TimestampUtc)
            })
            .GroupBy(observation => observation.TimestampUtc)
            .Select(group => group.Last())
            .OrderBy(observation => observation.TimestampUtc)
            .ToArray();

        // Only empty input reaches this branch, since grouping never drops every observation.
        if (ordered.Length == 0)
        {
            return Failed(evaluated, guardrails, "Aucun echantillon de validation disponible.");
        }

        // Counts non-finite or non-positive temperatures from both devices; null readings are
        // skipped, not counted. It is incremented inside the Where lambdas, so it is only complete
        // once both queries are materialized by ToArray.
        var invalidCount = 0;

        var cpuReadings = ordered
            .Where(sample => sample.CpuTemperatureC is not null)
            .Select(sample => sample.CpuTemperatureC!.Value)
            .Where(value =>
            {
                var valid = double.IsFinite(value) && value > 0;
                if (!valid)
                {
                    invalidCount++;
                }

                return valid;
            })
            .ToArray();

        var gpuReadings = ordered
            .Where(sample => sample.GpuTemperatureC is not null)
            .Select(sample => sample.GpuTemperatureC!.Value)
            .Where(value =>
            {
                var valid = double.IsFinite(value) && value > 0;
                if (!valid)
                {
                    invalidCount++;
                }

                return valid;
            })
            .ToArray();

        // Duration spans the first to last unique instant, so a single sample gives zero duration.
        var firstSampleAt = ordered[0].TimestampUtc;
        var lastSampleAt = ordered[^1].TimestampUtc;
        var duration = lastSampleAt - firstSampleAt;

        // Flags are read from the deduplicated samples only, so a flag on a duplicate replaced by
        // a later one is ignored.
        var hasCriticalAlert = ordered.Any(sample => sample.CriticalAlertObserved);
        var hasStabilityFailure = ordered.Any(sample => sample.StabilityFailureObserved);

        var maxCpu = cpuReadings.Length == 0
            ? (double?)null
            : cpuReadings.Max();

        var maxGpu = gpuReadings.Length == 0
            ? (double?)null
            : gpuReadings.Max();

        var failures = new List<string>();

        // Counts unique samples, including those carrying no valid temperature.
        if (ordered.Length < guardrails.MinimumSampleCount)
        {
            failures.Add(
                $"echantillons insuffisants " +
                $"({ordered.Length}/{guardrails.MinimumSampleCount})");
        }

        if (duration < guardrails.MinimumObservationDuration)
        {
            failures.Add(
                $"duree insuffisante " +
                $"({duration}/{guardrails.MinimumObservationDuration})");
        }

        if (invalidCount > 0)
        {
            failures.Add($"{invalidCount} lecture(s) thermique(s) invalide(s)");
        }

        // A CPU limit is enforced only when set: at least MinimumSampleCount valid CPU readings
        // are needed, and the peak must stay strictly below the limit, so with 95 °C a 95.0 peak
        // fails.
        if (guardrails.CpuCriticalTemperatureC is { } maximumAllowedCpu)
        {
            if (cpuReadings.Length < guardrails.MinimumSampleCount)
            {
                failures.Add("couverture thermique CPU insuffisante");
            }
            else if (maxCpu >= maximumAllowedCpu)
            {
                failures.Add(
                    $"seuil critique CPU atteint/depassé " +
                    $"({maxCpu:0.##} >= {maximumAllowedCpu:0.##} °C)");
            }
        }

        // Same rule for the GPU; readings for a device without a limit are never checked.
        if (guardrails.GpuCriticalTemperatureC is { } maximumAllowedGpu)
        {
            if (gpuReadings.Length < guardrails.MinimumSampleCount)
            {
                failures.Add("couverture thermique GPU insuffisante");
            }
            else if (maxGpu >= maximumAllowedGpu)
            {
                failures.Add(
                    $"seuil critique GPU atteint/depassé " +
                    $"({maxGpu:0.##} >= {maximumAllowedGpu:0.##} °C)");
            }
        }

        if (hasCriticalAlert)
        {
            failures.Add("au moins une alerte critique a ete observee");
        }

        if (hasStabilityFailure)
        {
            failures.Add("au moins un echec de stabilite a ete observe");
        }

        // Passes only when no message was collected; otherwise the messages are joined with "; "
        // into the reason.
        var eligible = failures.Count == 0;

        return new PerformanceLabEvidenceSummary(
            EvaluatedAtUtc: evaluated,
            FirstSampleAtUtc: firstSampleAt,
            LastSampleAtUtc: lastSampleAt,
            UniqueSampleCount: ordered.Length,
            CpuSampleCount: cpuReadings.Length,
            GpuSampleCount: gpuReadings.Length,
            InvalidReadingCount: invalidCount,
            MaximumCpuTemperatureC: maxCpu,
            MaximumGpuTemperatureC: maxGpu,
            CriticalAlertObserved: hasCriticalAlert,
            StabilityFailureObserved: hasStabilityFailure,
            Passed: eligible,
            Guardrails: guardrails,
            Reason: eligible
                ? "Evidence baseline conforme aux guardrails fournis."
                : "Evidence baseline refusee : " + string.Join("; ", failures) + ".");
    }

    /// <summary>
    /// Returns the first problem found, or null when the guardrails are usable. Only one message is
    /// returned, so check order decides which is reported. It requires at least two samples, a
    /// positive duration, finite positive thresholds, and at least one threshold.
    /// </summary>
    internal static string? ValidateGuardrails(
        PerformanceLabThermalGuardrails guardrails)
    {
        if (guardrails.MinimumSampleCount < 2)
        {
            return "MinimumSampleCount doit etre au moins egal a 2.";
        }

        if (guardrails.MinimumObservationDuration <= TimeSpan.Zero)
        {
            return "MinimumObservationDuration doit etre strictement positive.";
        }

        if (!ValidThreshold(guardrails.CpuCriticalTemperatureC) ||
            !ValidThreshold(guardrails.GpuCriticalTemperatureC))
        {
            return "Un seuil thermique fourni doit etre fini et strictement positif.";
        }

        if (guardrails.CpuCriticalTemperatureC is null &&
            guardrails.GpuCriticalTemperatureC is null)
        {
            return "Au moins un seuil thermique materiel doit etre fourni.";
        }

        return null;
    }

    private static bool ValidThreshold(double? value)
    {
        // Null means the threshold is absent and is accepted here; the need for at least one
        // threshold is checked by the caller.
        return value is null ||
               (double.IsFinite(value.Value) && value.Value > 0);
    }

    private static PerformanceLabEvidenceSummary Failed(
        DateTime evaluated,
        PerformanceLabThermalGuardrails guardrails,
        string reason)
    {
        // No sample was examined, so counts are zero, times and maxima null, and the result never
        // passes.
        return new PerformanceLabEvidenceSummary(
            EvaluatedAtUtc: evaluated,
            FirstSampleAtUtc: null,
            LastSampleAtUtc: null,
            UniqueSampleCount: 0,
            CpuSampleCount: 0,
            GpuSampleCount: 0,
            InvalidReadingCount: 0,
            MaximumCpuTemperatureC: null,
            MaximumGpuTemperatureC: null,
            CriticalAlertObserved: false,
            StabilityFailureObserved: false,
            Passed: false,
            Guardrails: guardrails,
            Reason: reason);
    }

    private static DateTime NormalizeUtc(DateTime value)
    {
        // Local values are converted to UTC, while Unspecified values are only relabeled as UTC
        // without shifting the clock reading.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }
}
