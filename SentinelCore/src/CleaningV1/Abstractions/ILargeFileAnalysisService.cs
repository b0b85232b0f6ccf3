using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Evaluates one enumerated file as a large-file finding.</summary>
public interface ILargeFileAnalysisService
{
    /// <summary>Returns the finding, or null when the file is below the configured threshold.</summary>
    CleanupItem? Evaluate(FileEntry entry, DeepScanOptions options);
}
