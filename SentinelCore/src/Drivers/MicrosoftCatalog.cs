using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>One driver row of the Microsoft Update Catalog.</summary>
public sealed record CatalogDriver(string UpdateId, string Title, string? Version, DateTime? Date, long SizeBytes);

/// <summary>Where a catalog update's package is fetched, with the digests (base64) it must match.</summary>
public sealed record CatalogDownload(string Url, string? Sha256Base64, string? Sha1Base64);

/// <summary>The catalog's verdict for one device: a newer row (Driver set) or up to date.</summary>
public sealed record CatalogMatch(DriverEntry Entry, CatalogMatchKind Kind, CatalogDriver? Driver, string HardwareId);

/// <summary>The Microsoft Update Catalog, as the driver scan and the catalog install read it.</summary>
public interface IMicrosoftCatalog
{
    Task<IReadOnlyList<CatalogDriver>> SearchAsync(string hardwareId, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetHardwareIdsAsync(string updateId, CancellationToken cancellationToken);

    Task<CatalogDownload?> GetDownloadAsync(string updateId, CancellationToken cancellationToken);
}

/// <summary>Which devices the catalog is asked about, under which id, and how its rows compare.</summary>
public static class CatalogSelector
{
    /// <summary>The hardware ids the Service accepts for a catalog install.</summary>
    private static readonly Regex SearchableId = new(
        @"^(PCI|USB|HDAUDIO|ACPI|SWC)\\[A-Za-z0-9_&.\-]{3,150}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>A device with a comparable version and a hardware id of an accepted bus.</summary>
    public static bool IsSearchable(DriverEntry entry) =>
        DottedVersion.TryParse(entry.Version, out _) && entry.HardwareIds.Any(id => SearchableId.IsMatch(Bare(id)));

    /// <summary>The first accepted id without its revision and subsystem, so sibling devices share one search.</summary>
    public static string SearchHardwareId(DriverEntry entry) =>
        entry.HardwareIds.Select(Bare).First(id => SearchableId.IsMatch(id));

    /// <summary>Newer when a row is a later build of the installed version, up to date when a row matches or
    /// trails it, null when no row compares.</summary>
    public static CatalogMatch? Evaluate(DriverEntry entry, string hardwareId, IReadOnlyList<CatalogDriver> rows)
    {
        if (NewerRows(entry, rows).FirstOrDefault() is { } newest)
            return new CatalogMatch(entry, CatalogMatchKind.Newer, newest, hardwareId);
        return rows.Any(row => DottedVersion.IsCurrent(entry.Version, row.Version))
            ? new CatalogMatch(entry, CatalogMatchKind.UpToDate, null, hardwareId)
            : null;
    }

    /// <summary>Rows later than the installed version, newest first.</summary>
    public static IEnumerable<CatalogDriver> NewerRows(DriverEntry entry, IReadOnlyList<CatalogDriver> rows) =>
        rows.Where(row => DottedVersion.IsNewer(entry.Version, row.Version))
            .Order(Comparer<CatalogDriver>.Create((left, right) =>
                DottedVersion.TryCompare(right.Version, left.Version, out var order) ? order : 0));

    private static string Bare(string id) => HardwareIdMatch.Variants(id)[^1].ToUpperInvariant();
}

/// <summary>
/// Reads the Microsoft Update Catalog's pages: the search table, an update's details (its hardware
/// ids) and the download dialog (package address and digests).
/// </summary>
public sealed class MicrosoftCatalogClient(HttpClient http, Uri? baseAddress = null) : IMicrosoftCatalog
{
    private static readonly Regex RowId = new(@"id=[""'](?<id>[0-9a-fA-F-]{36})_C1_R\d+[""']", RegexOptions.Compiled);
    private static readonly Regex Tag = new("<[^>]+>", RegexOptions.Compiled);

    private readonly Uri _base = baseAddress ?? new Uri("https://www.catalog.update.microsoft.com/");

    /// <summary>
    /// A Windows Update download host serving a .cab. Plain http is accepted because the package is
    /// then checked against the digests the catalog gave over https.
    /// </summary>
    public static bool IsOfficialDownloadUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && (uri.Host.Equals("download.windowsupdate.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".download.windowsupdate.com", StringComparison.OrdinalIgnoreCase))
        && uri.AbsolutePath.EndsWith(".cab", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<CatalogDriver>> SearchAsync(string hardwareId, CancellationToken cancellationToken)
    {
        var html = await GetAsync("Search.aspx?q=" + Uri.EscapeDataString(hardwareId), cancellationToken).ConfigureAwait(false);
        var rows = new List<CatalogDriver>();
        foreach (var id in RowId.Matches(html).Select(match => match.Groups["id"].Value).Distinct())
        {
            var date = DateTime.TryParseExact(Cell(html, id, @"_C4_R\d+"), "M/d/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed) ? parsed : (DateTime?)null;
            long.TryParse(Cell(html, id, "_originalSize"), NumberStyles.None, CultureInfo.InvariantCulture, out var size);
            rows.Add(new CatalogDriver(id, Cell(html, id, "_link") ?? id, Cell(html, id, @"_C5_R\d+"), date, size));
        }

        return rows;
    }

    /// <summary>The ids the details page lists, in the same token form INF files use.</summary>
    public async Task<IReadOnlyList<string>> GetHardwareIdsAsync(string updateId, CancellationToken cancellationToken) =>
        HardwareIdMatch.FromInf(await GetAsync("ScopedViewInline.aspx?updateid=" + Uri.EscapeDataString(updateId), cancellationToken).ConfigureAwait(false));

    public async Task<CatalogDownload?> GetDownloadAsync(string updateId, CancellationToken cancellationToken)
    {
        var form = new FormUrlEncodedContent([new("updateIDs",
            $"[{{\"size\":0,\"languages\":\"\",\"uidInfo\":\"{updateId}\",\"updateID\":\"{updateId}\"}}]")]);
        using var response = await http.PostAsync(new Uri(_base, "DownloadDialog.aspx"), form, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var script = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var url = FileField(script, "url");
        return url is null ? null : new CatalogDownload(url, FileField(script, "sha256"), FileField(script, "digest"));
    }

    private async Task<string> GetAsync(string relative, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(new Uri(_base, relative), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The text of the element whose id is the update id plus a suffix, tags stripped; null when absent or blank.</summary>
    private static string? Cell(string html, string id, string suffix)
    {
        var match = Regex.Match(html, $@"id=[""']{Regex.Escape(id)}{suffix}[""'][^>]*>(?<v>.*?)</", RegexOptions.Singleline);
        var text = match.Success ? WebUtility.HtmlDecode(Tag.Replace(match.Groups["v"].Value, " ")).Trim() : null;
        return string.IsNullOrWhiteSpace(text) ? null : Regex.Replace(text, @"\s+", " ");
    }

    /// <summary>A field of the dialog script's first file: <c>downloadInformation[0].files[0].url = '…';</c>.</summary>
    private static string? FileField(string script, string name)
    {
        var match = Regex.Match(script, $@"downloadInformation\[0\]\.files\[0\]\.{name}\s*=\s*'(?<v>[^']*)'");
        return match.Success && match.Groups["v"].Length > 0 ? match.Groups["v"].Value : null;
    }
}
