/*
 * Immutable records describe a driver update scan: the update candidates found, a status report
 * per source, and the entry keys confirmed current. An UpdateScan bundles these; each candidate
 * names the entry keys it covers and can carry the source-specific offer behind it.
 */
namespace Sentinel.Core.Drivers;

public sealed record UpdateCandidate(
    string Id,
    CandidateSource Source,
    string? Title,
    string? Vendor,
    string? InstalledVersion,
    string? AvailableVersion,
    DateTime? ReleaseDate,
    long SizeBytes,
    string? DownloadUrl,
    string? DetailsUrl,
    string? PackageId,
    bool RebootLikely,
    IReadOnlyList<string> CoveredEntryKeys)
{
    /// <summary>
    /// Source-specific payloads are init-only and default to null, so a candidate built without
    /// them keeps only the generic fields above.
    /// </summary>
    public DriverUpdateOffer? WindowsUpdateOffer { get; init; }
    public CatalogDriver? CatalogDriver { get; init; }
    public VendorDriverOffer? VendorOffer { get; init; }

    /// <summary>The hardware ID this candidate is tracked against.</summary>
    public string? HardwareId { get; init; }
}

/// <summary>
/// Per-source summary: a status, optional error text, and two counts for that source.
/// </summary>
public sealed record SourceReport(CandidateSource Source, SourceStatus Status, string? Error,
    int Candidates, int ConfirmedUpToDate);

public sealed record UpdateScan(
    DateTime ScannedAtUtc,
    IReadOnlyList<UpdateCandidate> Candidates,
    IReadOnlySet<string> UpToDateEntryKeys,
    IReadOnlyList<SourceReport> Reports)
{
    /// <summary>Entries at least one source actually checked (not errored/unsupported).</summary>
    public IReadOnlySet<string> SearchedEntryKeys { get; init; } = new HashSet<string>();
    /// <summary>
    /// Single shared instance with a DateTime.MinValue timestamp and empty collections;
    /// SearchedEntryKeys keeps its empty default.
    /// </summary>
    public static UpdateScan Empty { get; } = new(DateTime.MinValue, Array.Empty<UpdateCandidate>(),
        new HashSet<string>(), Array.Empty<SourceReport>());
}

/// <summary>One installed program.</summary>
public sealed record InstalledSoftware(string Name, string? Version, string? Publisher);
