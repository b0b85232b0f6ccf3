/*
 * Declares an asynchronous scan over given root paths that returns residue candidates, with
 * optional progress reports and cancellation.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Detects residues of uninstalled applications.</summary>
public interface IAppResidueAnalysisService
{
    Task<IReadOnlyList<AppResidueCandidate>> ScanAsync(
        IReadOnlyList<string> rootPaths,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
