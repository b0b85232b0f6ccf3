/*
 * Declares an asynchronous scan, taking no paths, that returns cleanup items with optional
 * progress and cancellation.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Analyses targeted Windows leftovers.</summary>
public interface IWindowsLeftoversAnalysisService
{
    Task<IReadOnlyList<CleanupItem>> ScanAsync(
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
