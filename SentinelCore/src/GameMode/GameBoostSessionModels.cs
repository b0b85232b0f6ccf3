/*
 * Immutable records describing one game boost session sample (state, optional hardware readings,
 * fans, applied tuning, errors) and a min/max/average summary.
 */
using System.Collections.Generic;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Each numeric reading is nullable, so a sample may omit any of them.
/// </summary>
public sealed record GameBoostSessionSampleData(
    string GameBoostState,
    double? CpuLoadPercent,
    double? CpuTemperatureC,
    double? CpuFrequencyMhz,
    double? GpuLoadPercent,
    double? GpuTemperatureC,
    double? GpuFrequencyMhz,
    double? RamUsedGb,
    IReadOnlyList<GameBoostSessionFanSample> Fans,
    IReadOnlyList<string> TuningApplied,
    IReadOnlyList<string> Errors);

/// <summary>
/// The record does not check that Min ≤ Average ≤ Max.
/// </summary>
public sealed record GameBoostSessionMinMaxAvg(double Min, double Max, double Average);
