namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Sustained validation policy built by <see cref="PerformanceLabSustainedValidationPolicyFactory"/>: the
/// observation duration, the critical thermal cadence, the guardrails derived from them and the
/// adaptive CPU/GPU thermal profiles the limits came from.
/// </summary>
public sealed record PerformanceLabSustainedValidationPolicy(
    TimeSpan MinimumObservationDuration,
    TimeSpan CriticalCollectionInterval,
    PerformanceLabThermalGuardrails Guardrails,
    string CpuThermalProfileName,
    string GpuThermalProfileName);
