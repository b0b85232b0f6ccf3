/*
 * Holds the outcome of each item in a cleanup run, plus totals that are recomputed from the item
 * list on every read.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class CleanupItemResult
{
    public required string Path { get; init; }
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
    public long BytesFreed { get; init; }
    public bool SentToRecycleBin { get; init; }
}

public sealed class CleanupExecutionResult
{
    public required IReadOnlyList<CleanupItemResult> ItemResults { get; init; }
    /// <summary>
    /// Only succeeded items count, so a failed 1 GB item adds nothing to the bytes freed.
    /// </summary>
    public long TotalBytesFreed => ItemResults.Where(r => r.Succeeded).Sum(r => r.BytesFreed);
    public int SucceededCount => ItemResults.Count(r => r.Succeeded);
    public int FailedCount => ItemResults.Count(r => !r.Succeeded);
    public DateTime ExecutedAtUtc { get; init; }
}
