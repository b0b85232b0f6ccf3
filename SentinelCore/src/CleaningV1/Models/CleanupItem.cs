/*
 * One detected file or folder proposed for cleanup, carrying its category, risk, reason,
 * recommendation and deletion mode.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;

public sealed class CleanupItem
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public required ScanCategory Category { get; init; }
    public long SizeBytes { get; init; }
    public bool SizeKnown { get; init; } = true;
    public DateTime LastModifiedUtc { get; init; }
    public required string DetectionReason { get; init; }
    public required RiskLevel Risk { get; init; }
    public required string Recommendation { get; init; }
    /// <summary>
    /// The only settable property: it changes after detection, and CleanupPlan.FromScanResults
    /// reads it to decide what enters a plan.
    /// </summary>
    public bool IsSelectedByUser { get; set; }
    public bool UseRecycleBin { get; init; } = true;
    public required bool CountsAsRecoverable { get; init; }
    public string? DuplicateGroupId { get; init; }
}
