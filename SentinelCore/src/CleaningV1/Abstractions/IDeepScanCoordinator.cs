using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Orchestrates one cleanup scan over the selected volumes and returns one
/// aggregated summary.</summary>
public interface IDeepScanCoordinator
{
    /// <summary>
    /// Returns one summary aggregated across all selected volumes.
    /// </summary>
    Task<DeepScanSummary> RunAsync(
        DeepScanOptions options,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
