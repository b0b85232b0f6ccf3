/*
 * Lists the eleven kinds of cleanup findings, from duplicates and large files to recycle bin and
 * Windows leftovers.
 */
namespace Sentinel.Core.CleaningV1.Models;

/// <summary>Categories of cleanup findings.</summary>
public enum ScanCategory
{
    DuplicateFiles,
    LargeFiles,
    TemporaryFiles,
    SafeCaches,
    NonCriticalLogs,
    OldFilesToReview,
    OldDownloadsToReview,
    AppResidue,
    OldFoldersToReview,
    RecycleBin,
    WindowsLeftovers
}
