using System.Text.Json.Serialization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// An update queued for the next restart, recorded at queue time so it can be checked once the
/// restart has actually happened.
/// </summary>
public sealed record PendingRebootItem(
    string Key,
    CandidateSource Source,
    string Name,
    string? PackageId,
    string? PreviousVersion,
    string? ExpectedVersion,
    IReadOnlyList<string> EntryKeys,
    DateTime CreatedUtc);

/// <summary>
/// What the post-reboot check found against what was expected, so the result says whether the
/// update actually took effect.
/// </summary>
public sealed record PostRebootLine(
    string Name,
    string? ExpectedVersion,
    string? InstalledVersion,
    PostRebootVerdict Verdict);

public sealed record PostRebootReport(
    DateTime VerifiedUtc,
    IReadOnlyList<PostRebootLine> Lines)
{
    /// <summary>
    /// This value is derived, so it is not serialized. An empty report is never all-confirmed, so a
    /// check that found nothing does not read as success.
    /// </summary>
    [JsonIgnore]
    public bool AllConfirmed => Lines.Count > 0 &&
        Lines.All(line => line.Verdict == PostRebootVerdict.Confirmed);
}
