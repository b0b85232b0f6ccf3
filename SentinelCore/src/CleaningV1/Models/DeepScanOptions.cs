/*
 * Settings for a deep scan: the roots to walk, age and size thresholds, parallelism, channel
 * capacity and per-category switches, all switched on by default.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;
using System.Collections.Generic;

public sealed class DeepScanOptions
{
    public required IReadOnlyList<string> RootPaths { get; init; }
    /// <summary>
    /// 200 MiB, that is 200 × 1024 × 1024 = 209715200 bytes.
    /// </summary>
    public long LargeFileThresholdBytes { get; init; } = 200L * 1024 * 1024;
    public TimeSpan OldFileAgeThreshold { get; init; } = TimeSpan.FromDays(180);
    public TimeSpan OldDownloadAgeThreshold { get; init; } = TimeSpan.FromDays(90);
    public TimeSpan OldFolderAgeThreshold { get; init; } = TimeSpan.FromDays(270);
    public bool FollowReparsePoints { get; init; }
    /// <summary>
    /// One less than the processor count but never below 2, so 8 cores give 7 and 2 cores give 2.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Max(2, Environment.ProcessorCount - 1);
    public bool IncludeDuplicates { get; init; } = true;
    public bool IncludeLargeFiles { get; init; } = true;
    public bool IncludeTempAndCache { get; init; } = true;
    public bool IncludeAppResidue { get; init; } = true;
    public bool IncludeRecycleBin { get; init; } = true;
    public bool IncludeWindowsLeftovers { get; init; } = true;
    public bool IncludeOldFilesAndFolders { get; init; } = true;
    public int ChannelCapacity { get; init; } = 20000;
}
