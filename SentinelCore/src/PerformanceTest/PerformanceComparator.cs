/*
 * Immutable records hold a baseline-versus-candidate performance comparison: per-metric values,
 * percent deltas with interval bounds and a verdict, gathered under an overall verdict with
 * warnings and settings.
 */
using System.Collections.Generic;

namespace Sentinel.Core.PerformanceTest;

public sealed record class RunNoise(double AveragePercent, double Low1Percent, double Low01Percent);

public sealed record class MetricComparison(
    string Metric,
    double Baseline,
    double Candidate,
    double DeltaPercent,
    double CiLowPercent,
    double CiHighPercent,
    MetricVerdict Verdict);

public sealed record class PerformanceComparison(
    OverallVerdict Verdict,
    IReadOnlyList<MetricComparison> Metrics,
    IReadOnlyList<string> Warnings,
    double MinimumEffectPercent,
    double ConfidenceLevel = 0.99,
    double BlockSeconds = 2,
    double BetweenRunNoisePercent = 0)
{
    /// <summary>
    /// These init-only properties sit outside the positional parameters, so the run counts stay 1
    /// unless an object initializer sets them.
    /// </summary>
    public int BaselineRuns { get; init; } = 1;
    public int CandidateRuns { get; init; } = 1;
    public double MeasuredRunSpreadPercent { get; init; }
}
