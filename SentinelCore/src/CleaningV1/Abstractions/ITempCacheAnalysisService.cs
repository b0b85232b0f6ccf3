using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Evaluates safe temp caches and the old folders to review.</summary>
public interface ITempCacheAnalysisService
{
    /// <summary>Returns the safe cache/log finding, or null.</summary>
    CleanupItem? Evaluate(FileEntry entry, DeepScanOptions options);

    /// <summary>Feeds one file into old-folder aggregation.</summary>
    void IngestForFolderAggregation(FileEntry entry);

    /// <summary>Old-folder aggregation: the old folders to review.</summary>
    IReadOnlyList<CleanupItem> ResolveOldFolders(DeepScanOptions options);
}
