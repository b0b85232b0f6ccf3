namespace Sentinel.Core.CleaningV1.Models;

/// <summary>Risk level of a cleanup finding.</summary>
public enum RiskLevel
{
    /// <summary>
    /// Declaration order gives Green &lt; Yellow &lt; Orange numerically; comparisons or sorts on
    /// the underlying value depend on it.
    /// </summary>
    Green,
    Yellow,
    Orange
}
