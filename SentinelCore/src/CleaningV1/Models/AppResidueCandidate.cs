/*
 * Immutable description of a path suspected to be left behind by an application, with a confidence
 * score, a reason, a size and a modification time.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;

public sealed class AppResidueCandidate
{
    public required string Path { get; init; }
    public required string LikelyAppName { get; init; }
    public double ConfidenceScore { get; init; }
    public required string Reason { get; init; }
    public long SizeBytes { get; init; }
    public bool SizeKnown { get; init; } = true;
    public DateTime LastModifiedUtc { get; init; }
}
