using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Duplicate detection as an incremental pipeline: candidates are fed one by
/// one, then the duplicate groups are resolved.</summary>
public interface IDuplicateDetectionService
{
    /// <summary>Feeds one candidate file.</summary>
    void Ingest(FileEntry entry);

    /// <summary>Confirms duplicate groups.</summary>
    Task<IReadOnlyList<DuplicateGroup>> ResolveAsync(
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken);
}
