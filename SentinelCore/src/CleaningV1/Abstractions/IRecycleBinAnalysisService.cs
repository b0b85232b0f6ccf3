/*
 * Declares an asynchronous analysis that turns one drive root into a single cleanup item.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Inspects one drive recycle bin.</summary>
public interface IRecycleBinAnalysisService
{
    Task<CleanupItem> AnalyzeAsync(string driveRootPath, CancellationToken cancellationToken);
}
