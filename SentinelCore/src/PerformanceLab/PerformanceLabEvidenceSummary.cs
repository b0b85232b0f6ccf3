/*
 * Immutable record summarising samples already collected over an effective window: sample counts,
 * peak temperatures, observed alerts or failures, and the pass verdict with its guardrails and
 * reason.
 */
namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Résumé immutable d'échantillons déjà collectés pendant une fenêtre effective.
/// </summary>
public sealed record PerformanceLabEvidenceSummary(
    DateTime EvaluatedAtUtc,
    DateTime? FirstSampleAtUtc,
    DateTime? LastSampleAtUtc,
    int UniqueSampleCount,
    int CpuSampleCount,
    int GpuSampleCount,
    int InvalidReadingCount,
    double? MaximumCpuTemperatureC,
    double? MaximumGpuTemperatureC,
    bool CriticalAlertObserved,
    bool StabilityFailureObserved,
    bool Passed,
    PerformanceLabThermalGuardrails Guardrails,
    string Reason)
{
    /// <summary>
    /// GpuLoad is not a positional parameter, so it is only set through an initializer or
    /// with-expression.
    /// </summary>
    public PerformanceLabGpuLoadEvidence GpuLoad { get; init; }
}
