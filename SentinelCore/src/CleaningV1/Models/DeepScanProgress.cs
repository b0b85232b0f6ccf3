/*
 * Immutable snapshot of scan progress: the current phase, running counters, and an optional
 * percentage, path and per-file byte progress that may be left null.
 */
namespace Sentinel.Core.CleaningV1.Models;

public sealed class DeepScanProgress
{
    public required string CurrentPhase { get; init; }
    public long FilesScanned { get; init; }
    public long DirectoriesScanned { get; init; }
    public long BytesScanned { get; init; }
    public string? CurrentPath { get; init; }
    public double? PercentComplete { get; init; }
    public int ErrorsEncountered { get; init; }
    public long? CurrentFileBytesProcessed { get; init; }
    public long? CurrentFileTotalBytes { get; init; }
    public long? FilesToProcess { get; init; }
}
