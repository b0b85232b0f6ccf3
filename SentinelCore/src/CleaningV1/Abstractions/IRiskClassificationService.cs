using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Single risk-assignment surface for the cleanup product.</summary>
/// <remarks>
/// Returns null when the category/path is not classified.
/// </remarks>
public interface IRiskClassificationService
{
    /// <summary>
    /// Null means unclassified, not a risk level; callers must handle it separately from Green.
    /// </summary>
    RiskLevel? Classify(ScanCategory category, string fullPath, string detectionReason);
}
