namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Détermine si une série de mesures est suffisamment dense dans le temps
/// pour être évaluée ensuite par PerformanceLabEvidenceEvaluator.
///
/// Ce garde-fou évite de transformer quelques lectures immédiates en preuve
/// thermique acceptable.
/// </summary>
public static class PerformanceLabEvidenceReadiness
{
    /// <summary>Indique si les mesures ont atteint le nombre et la durée minimums.</summary>
    public static bool IsSufficient(
        IReadOnlyList<PerformanceLabThermalObservation> observations,
        PerformanceLabThermalGuardrails guardrails)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(guardrails);

        // Unlike the evaluator, timestamps are deduplicated without UTC normalization, so the same
        // instant in Local and UTC kinds counts twice and the span can be skewed by the offset;
        // invalid readings and per-component coverage are not checked, so true here does not imply
        // the evaluator will accept.
        var ordered = observations
            .Select(observation => observation.TimestampUtc)
            .Distinct()
            .OrderBy(timestamp => timestamp)
            .ToArray();

        // Guardrails are not validated here; a minimum of 0 or 1 with an empty list falls through
        // to indexing and throws.
        if (ordered.Length < guardrails.MinimumSampleCount)
        {
            return false;
        }

        return ordered[^1] - ordered[0] >= guardrails.MinimumObservationDuration;
    }
}
