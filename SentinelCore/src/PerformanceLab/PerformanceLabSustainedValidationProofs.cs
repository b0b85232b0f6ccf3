/*
 * Builds a sustained-validation policy from adaptive CPU/GPU critical temperatures and a thermal
 * collection cadence. Invalid durations or thresholds come back as a failed result with a reason
 * rather than as exceptions. Create checks the inputs, resolves the adaptive profiles and derives
 * a required sample count. It then validates the resulting guardrails through the evidence
 * evaluator and packages them into a policy. A progress record describes a validation run's
 * observed state against those requirements.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>Politique adaptative, durée et garde-fous thermiques minimaux pour la validation soutenue.</summary>
public sealed record PerformanceLabSustainedValidationPolicyResult(
    bool Success,
    PerformanceLabSustainedValidationPolicy? Policy,
    string Reason,
    string? Error = null);

public static class PerformanceLabSustainedValidationPolicyFactory
{
    public static PerformanceLabSustainedValidationPolicyResult Create(
        string? cpuName,
        string? gpuName,
        Alerts.AlertThresholds fallbackThresholds,
        TimeSpan criticalCollectionInterval,
        TimeSpan minimumObservationDuration)
    {
        ArgumentNullException.ThrowIfNull(fallbackThresholds);
        if (criticalCollectionInterval <= TimeSpan.Zero) return Failure("La cadence thermique critique doit etre strictement positive.");
        if (minimumObservationDuration <= TimeSpan.Zero) return Failure("La duree minimale de validation doit etre strictement positive.");
        // The window must span at least one full interval, so the sample floor derived below is at
        // least 1.
        if (minimumObservationDuration < criticalCollectionInterval) return Failure("La duree minimale doit couvrir au moins une cadence thermique complete.");

        var cpu = Alerts.AdaptiveAlertProfileResolver.ResolveCpu(cpuName, fallbackThresholds.CpuTemperatureCelsius);
        var gpu = Alerts.AdaptiveAlertProfileResolver.ResolveGpu(gpuName, fallbackThresholds.GpuTemperatureCelsius);
        var cpuCritical = cpu.TemperatureCelsius.Critical;
        var gpuCritical = gpu.TemperatureCelsius.Critical;
        // A non-finite or non-positive critical temperature from either resolved profile stops
        // policy creation.
        if (!double.IsFinite(cpuCritical) || cpuCritical <= 0 ||
            !double.IsFinite(gpuCritical) || gpuCritical <= 0)
            return Failure("Les seuils critiques adaptatifs CPU/GPU sont invalides.");

        // This counts the whole intervals in the window. For example, 60 s over a 10 s cadence
        // gives 6, and the required count adds 1, giving 7 samples.
        var floor = Math.Floor(minimumObservationDuration.Ticks / (double)criticalCollectionInterval.Ticks);
        // The upper bound keeps floor + 1 within int range, so the checked conversion below cannot
        // overflow.
        if (!double.IsFinite(floor) || floor < 1 || floor > Int32.MaxValue - 1)
            return Failure("La combinaison duree/cadence produit un nombre d'echantillons invalide.");
        var requiredSampleCount = checked((int)floor + 1);
        var guardrails = new PerformanceLabThermalGuardrails(cpuCritical, gpuCritical, requiredSampleCount, minimumObservationDuration);
        // A non-null result means the derived guardrails were rejected; that text becomes the
        // failure's Error.
        var guardrailError = PerformanceLabEvidenceEvaluator.ValidateGuardrails(guardrails);
        if (guardrailError is not null) return Failure("Les guardrails derives sont invalides.", guardrailError);

        var policy = new PerformanceLabSustainedValidationPolicy(
            minimumObservationDuration,
            criticalCollectionInterval,
            guardrails,
            cpu.Name,
            gpu.Name);
        return new PerformanceLabSustainedValidationPolicyResult(
            true,
            policy,
            "Policy V1J derivee des seuils Sentinel existants et de la cadence runtime.");
    }

    private static PerformanceLabSustainedValidationPolicyResult Failure(string reason, string? error = null)
        => new(false, null, reason, error);
}

public sealed record PerformanceLabSustainedValidationProgress(
    PerformanceLabSustainedValidationStatus Status,
    string? SessionId,
    DateTime AppliedAtUtc,
    DateTime ObservedAtUtc,
    TimeSpan Elapsed,
    TimeSpan MinimumObservationDuration,
    int ObservedSampleCount,
    int RequiredSampleCount,
    int CriticalAlertCount,
    bool StabilityFailureObserved,
    bool RestoreAttempted,
    bool RestoreConfirmed,
    string Reason,
    string? Error = null)
{
    public PerformanceLabGpuLoadEvidence? GpuLoad { get; init; }
    /// <summary>
    /// These init-only flags default to true, so a progress built without setting them reports
    /// evidence and telemetry as available.
    /// </summary>
    public bool FinalEvidenceAvailable { get; init; } = true;
    public bool TelemetrySuccess { get; init; } = true;
    public bool StabilityEvidenceAvailable { get; init; } = true;
}
