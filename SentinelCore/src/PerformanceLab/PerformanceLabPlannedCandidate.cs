using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Candidat de performance planifié, immuable et sans accès matériel.
/// 
/// Cette classe représente le résultat déterministe du planificateur.
/// Elle ne provoque aucune écriture vers MSI Afterburner ou un GPU.
/// </summary>
public sealed record PerformanceLabPlannedCandidate(
    string Id,
    DateTime CreatedAtUtc,
    PerformanceLabCandidateControl Control,
    string ControlMode,
    double BaselineValue,
    double TargetValue,
    double SoftwareQuantum,
    double MinimumSoftwareValue,
    double MaximumSoftwareValue,
    SentinelValidatedTuning Tuning,
    string Source);
