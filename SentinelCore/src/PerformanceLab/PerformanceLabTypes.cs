/*
 * Decides whether GPU load observed after a tuning step was applied is high and steady enough to
 * validate that step. Evaluate trims observations to the period between the apply time and now,
 * measures count, span, freshness and continuous busy time against the guardrails, and returns a
 * pass or fail record with a reason code and a per-sample trace. Required tells callers whether a
 * candidate needs this check at all.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabGpuLoadEvidence(
    bool Passed,
    double? CurrentPercent,
    int UsefulSamples,
    int RequiredSamples,
    double CoveredSeconds,
    double RequiredSeconds,
    string Reason,
    PerformanceLabGpuLoadEvidenceReasonCode ReasonCode = PerformanceLabGpuLoadEvidenceReasonCode.Sufficient,
    double SpanSeconds = 0,
    double RequiredSpanSeconds = 0,
    double? StalenessSeconds = null,
    IReadOnlyList<PerformanceLabGpuLoadSampleTrace>? Samples = null)
{
    public const string InsufficientReason = "Charge GPU insuffisante pour valider ce palier.";
    public const string AwaitingFreshSampleReason = "En attente d'un echantillon frais pour confirmer la charge GPU post-application.";
    public const string InsufficientObservationWindowReason = "Couverture temporelle insuffisante pour valider ce palier (echantillons ou duree).";

    public static PerformanceLabGpuLoadEvidence Evaluate(
        IReadOnlyList<PerformanceLabThermalObservation> observations,
        PerformanceLabThermalGuardrails guardrails,
        DateTime now,
        DateTime appliedAtUtc)
    {
        // Keeps only samples in [appliedAtUtc, now], keeps the last input entry for a repeated
        // timestamp, then sorts oldest first.
        PerformanceLabThermalObservation[] ordered = observations
            .Where(s => s.TimestampUtc <= now && s.TimestampUtc >= appliedAtUtc)
            .GroupBy(s => s.TimestampUtc)
            .Select(g => g.Last())
            .OrderBy(s => s.TimestampUtc)
            .ToArray();
        TimeSpan observationSpan = ordered.Length < 2
            ? TimeSpan.Zero
            : ordered[^1].TimestampUtc - ordered[0].TimestampUtc;
        // Nominal gap between samples, e.g. a 60 s duration with 7 required samples gives 60 / 6 =
        // 10 s; Max(1, …) avoids dividing by zero when the sample count is 0 or 1.
        double expectedSpacing = guardrails.MinimumObservationDuration.TotalSeconds / Math.Max(1, guardrails.MinimumSampleCount - 1);
        DateTime referenceTime = ordered.Length == 0 ? now : ordered[^1].TimestampUtc;
        // The useful window is one extra spacing longer than the duration (70 s in the example),
        // measured back from the newest sample and never reaching before the apply time.
        TimeSpan minimumWindow = guardrails.MinimumObservationDuration + TimeSpan.FromSeconds(expectedSpacing);
        DateTime windowStart = referenceTime - minimumWindow;
        if (windowStart < appliedAtUtc)
        {
            windowStart = appliedAtUtc;
        }

        PerformanceLabThermalObservation[] useful = ordered.Where(s => s.TimestampUtc >= windowStart).ToArray();
        // A null, NaN or infinite load, or one outside 70–100 inclusive, counts as not busy.
        static bool Busy(PerformanceLabThermalObservation s)
            => s.GpuLoadPercent is { } load && double.IsFinite(load) && load is >= 70 and <= 100;

        TimeSpan rawObservationSpan = useful.Length < 2
            ? TimeSpan.Zero
            : useful[^1].TimestampUtc - useful[0].TimestampUtc;

        double effectiveSpanSeconds = rawObservationSpan.TotalSeconds;
        // Busy time needed is 80% of the larger of the configured duration and the actual useful
        // span, e.g. max(60, 70) × 0.8 = 56 s.
        double expectedWindowSeconds = Math.Max(guardrails.MinimumObservationDuration.TotalSeconds, effectiveSpanSeconds) * 0.8;
        // At least 80% of the samples must be busy, never fewer than 2, e.g. max(7, 8) × 0.8 =
        // 6.4, which rounds up to 7.
        int minimumUsefulLoadSamples = Math.Max(2, (int)Math.Ceiling(Math.Max(guardrails.MinimumSampleCount, useful.Length) * 0.8));

        // Build a post-application sample trace for diagnostics
        double checksTimeSum = 0;
        var sampleTrace = new List<PerformanceLabGpuLoadSampleTrace>(useful.Length);
        for (int i = 0; i < useful.Length; i++)
        {
            bool isBusy = Busy(useful[i]);
            bool countedInTime = false;
            if (i > 0)
            {
                var gap = (useful[i].TimestampUtc - useful[i - 1].TimestampUtc).TotalSeconds;
                // A gap counts as busy time only when both of its samples are busy and it is at
                // most 1.5 spacings (15 s in the example), so a missed sample cannot bridge a long
                // hole.
                if (gap <= expectedSpacing * 1.5 && Busy(useful[i - 1]) && isBusy)
                {
                    checksTimeSum += gap;
                    countedInTime = true;
                }
            }
            sampleTrace.Add(new PerformanceLabGpuLoadSampleTrace(useful[i].TimestampUtc, useful[i].GpuLoadPercent, isBusy, countedInTime));
        }

        int usefulLoadSamples = useful.Count(Busy);
        double? staleness = ordered.Length == 0 ? null : (now - ordered[^1].TimestampUtc).TotalSeconds;

        bool hasMinimumSampleCount = ordered.Length >= guardrails.MinimumSampleCount;
        bool hasMinimumObservationDuration = observationSpan >= guardrails.MinimumObservationDuration;
        // Staleness is null when there are no samples, so the lifted comparison is false; the
        // newest sample must be at most 1.5 spacings old.
        bool hasFreshSample = ordered.Length >= 2 && staleness <= expectedSpacing * 1.5;
        // The two newest samples must both be busy, so a late drop in load fails the step even
        // when earlier busy time is enough.
        bool hasLatestBusy = ordered.Length >= 2 && Busy(ordered[^1]) && Busy(ordered[^2]);
        bool hasEnoughUsefulTime = hasLatestBusy && usefulLoadSamples >= minimumUsefulLoadSamples && checksTimeSum >= expectedWindowSeconds;

        if (hasMinimumSampleCount && hasMinimumObservationDuration && hasFreshSample && hasEnoughUsefulTime)
        {
            return new PerformanceLabGpuLoadEvidence(
                true,
                ordered.LastOrDefault()?.GpuLoadPercent,
                usefulLoadSamples,
                minimumUsefulLoadSamples,
                checksTimeSum,
                expectedWindowSeconds,
                "Charge suffisante",
                PerformanceLabGpuLoadEvidenceReasonCode.Sufficient,
                effectiveSpanSeconds,
                guardrails.MinimumObservationDuration.TotalSeconds,
                staleness,
                sampleTrace);
        }

        PerformanceLabGpuLoadEvidenceReasonCode reasonCode;
        string reason;

        // The order of these checks sets the reported reason: window, then freshness, then latest
        // load. The final branch covers a busy tail that still lacks enough busy samples or busy
        // time.
        if (!hasMinimumSampleCount || !hasMinimumObservationDuration)
        {
            reasonCode = PerformanceLabGpuLoadEvidenceReasonCode.InsufficientObservationWindow;
            reason = InsufficientObservationWindowReason;
        }
        else if (!hasFreshSample)
        {
            reasonCode = PerformanceLabGpuLoadEvidenceReasonCode.AwaitingFreshSample;
            reason = AwaitingFreshSampleReason;
        }
        else if (!hasLatestBusy)
        {
            reasonCode = PerformanceLabGpuLoadEvidenceReasonCode.InsufficientLoad;
            reason = InsufficientReason;
        }
        else
        {
            reasonCode = PerformanceLabGpuLoadEvidenceReasonCode.InsufficientObservationWindow;
            reason = InsufficientObservationWindowReason;
        }

        return new PerformanceLabGpuLoadEvidence(
            false,
            ordered.LastOrDefault()?.GpuLoadPercent,
            usefulLoadSamples,
            minimumUsefulLoadSamples,
            checksTimeSum,
            expectedWindowSeconds,
            reason,
            reasonCode,
            effectiveSpanSeconds,
            guardrails.MinimumObservationDuration.TotalSeconds,
            staleness,
            sampleTrace);
    }

    /// <summary>
    /// A null candidate gives null == false, which is false, so neither a null candidate nor a
    /// no-op baseline requires GPU load evidence.
    /// </summary>
    public static bool Required(PerformanceLabCandidateDefinition candidate)
        => candidate?.IsNoOpBaseline == false && candidate.Tuning.Gpu is not null;
}

/// <summary>
/// Records one attempted GPU value, its session, the outcome and the reason, stamped with the time
/// it was evaluated.
/// </summary>
public sealed record PerformanceLabGpuProgressionStepRecord(
    double AttemptedValue,
    string AttemptedSessionId,
    PerformanceLabGpuProgressionStepOutcome Outcome,
    string Reason,
    DateTime EvaluatedAtUtc);
