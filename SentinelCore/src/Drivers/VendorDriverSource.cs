using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// Sentinel.Core.Drivers.VendorDriverSource
// - VendorDriverOffer
// - VendorLookupResult
// - NvidiaVersion
// - NvidiaDriverSource
namespace Sentinel.Core.Drivers;

/// <summary>
/// The remote source's answer about a driver entry: what it would install and when.
/// Nothing leaves here downloaded.
/// </summary>
public sealed record VendorDriverOffer(
    string Vendor,
    string Title,
    string Version,
    DateTime? ReleaseDate,
    string DownloadUrl,
    string? DetailsUrl,
    long SizeBytes,
    bool IsWhql,
    string ProductName);

/// <summary>What a vendor lookup produced, whatever the outcome.</summary>
public sealed record VendorLookupResult(
    VendorLookupStatus Status,
    VendorDriverOffer? Offer,
    string? Error,
    DateTime CheckedAtUtc);

/// <summary>Helpers for NVIDIA's published driver versions.</summary>
public static class NvidiaVersion
{
    static readonly Regex Published = new(
        @"^\d{3}\.\d{2}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>True when the text is a published NVIDIA version, like 581.80.</summary>
    public static bool IsPublishedVersion(string? text) => text is not null && Published.IsMatch(text);

    /// <summary>
    /// The published version embedded in a Windows-reported one: the last two
    /// groups are the version digits. 32.0.15.9444 gives 594.44, 32.0.15.8100
    /// gives 581.00 (missing decimals are padded).
    /// </summary>
    public static bool TryFromWindowsVersion(string? windowsVersion, out string version)
    {
        version = string.Empty;
        if (string.IsNullOrWhiteSpace(windowsVersion))
        {
            return false;
        }

        var groups = windowsVersion.Trim().Split('.');
        // At least four groups are required. The third group must be one or two digits and the
        // last up to four, as in 32.0.15.9444.
        if (groups.Length < 4
            || groups[^2].Length is 0 or > 2 || !groups[^2].All(char.IsDigit)
            || groups[^1].Length is 0 or > 4 || !groups[^1].All(char.IsDigit))
        {
            return false;
        }

        // The last five digits, padded: 58180 is 581.80, 59444 is 594.44, 01000 is 010.00.
        var digits = groups[^2] + groups[^1].PadLeft(4, '0');
        // Keeps the last five digits, which are the published version. Example: 32.0.15.8100 gives
        // "15" + "8100" = "158100", whose last five are "58100", so the result is 581.00.
        digits = digits[^5..];
        version = digits[..3] + "." + digits[3..];
        return true;
    }

    /// <summary>Compares two published versions; false when either is not one.</summary>
    public static bool TryCompare(string? left, string? right, out int result)
    {
        result = 0;
        if (!IsPublishedVersion(left) || !IsPublishedVersion(right))
        {
            return false;
        }

        // Both inputs are exactly three digits, a dot and two digits. Decimal order therefore
        // matches release order: 581.80 is lower than 594.44.
        result = decimal.Parse(left!, CultureInfo.InvariantCulture)
            .CompareTo(decimal.Parse(right!, CultureInfo.InvariantCulture));
        return true;
    }
}

/// <summary>
/// NVIDIA's public driver lookup API (www.nvidia.com/Download/API/...). The same
/// endpoints the nvidia.com download pages use: nothing to authenticate to, nothing
/// downloaded by the lookup itself. The product id is resolved against the series
/// list, the series whose tokens appear in the product name scanned first, then the
/// driver service is asked for the product's drivers.
/// </summary>
public sealed class NvidiaDriverSource(
    HttpClient http, Func<DateTime>? utcNow = null, int? windowsBuild = null) : IVendorDriverSource
{
    const string LookupApi = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx";
    const string DriverApi = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php";

    // lookupValueSearch.aspx/DriverManualLookup selectors:
    // typeId=1 product type / 2 series / 3 product; 135 = Windows 11, 57 = Windows 10.
    const int GeForceProductType = 1;
    const int WindowsElevenOsId = 135;
    const int WindowsTenOsId = 57;
    const int MaximumSeriesScanned = 40;
    const int HistoryDepth = 20;

    readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    /// <summary>
    /// The clock is injectable so CheckedAtUtc can be fixed in tests.
    /// </summary>
    readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    /// <summary>
    /// The OS build decides which OS id the driver service is asked about. It can be injected for
    /// tests.
    /// </summary>
    readonly int _windowsBuild = windowsBuild ?? Environment.OSVersion.Version.Build;

    // Product name to its id, and product name + "|series" to the parent series (psid)
    // it was found in, learned while looking the product up.
    readonly Dictionary<string, int> _productIds = new(StringComparer.OrdinalIgnoreCase);
    List<(string Name, int Id)>? _series;

    /// <inheritdoc />
    public string Vendor => "NVIDIA";

    /// <inheritdoc />
    public bool Handles(DriverEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.Category == DriverCategory.Graphics
            && string.Equals(entry.Vendor, Vendor, StringComparison.Ordinal)
            && ProductNameOf(entry).StartsWith("GeForce ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The product name as the download pages spell it.</summary>
    public static string ProductNameOf(DriverEntry entry)
    {
        var name = Regex.Replace(entry.Name.Trim(), @"\s+", " ");
        // The download pages list products without the vendor prefix, so it is removed to match
        // them.
        return name.StartsWith("NVIDIA ", StringComparison.OrdinalIgnoreCase)
            ? name["NVIDIA ".Length..] : name;
    }

    /// <summary>
    /// The series name token that should contain a product: "MX100 Series" for an
    /// MX150, "700 Series" for a GT 710, "16 Series" for a GTX 1650. Tells whether
    /// the product is a notebook part too.
    /// </summary>
    public static IReadOnlyList<string> SeriesTokens(string productName, out bool notebook)
    {
        // The notebook flag must equal whether a series name contains "Notebook". Without it,
        // desktop and laptop series with the same number would both count as likely.
        notebook = productName.Contains("Laptop", StringComparison.OrdinalIgnoreCase)
            || productName.Contains("Max-Q", StringComparison.OrdinalIgnoreCase)
            || productName.Contains("Notebook", StringComparison.OrdinalIgnoreCase);

        var match = NumberInName.Match(productName);
        if (!match.Success)
        {
            return [];
        }

        var prefix = match.Groups["prefix"].Value.ToUpperInvariant();
        var number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);

        if (prefix == "MX")
        {
            // MX parts group by hundreds: MX150 gives 150 / 100 * 100 = 100, so "MX100 Series".
            return [$"MX{number / 100 * 100} Series"];
        }

        if (number < 1000)
        {
            // Three-digit numbers also group by hundreds: GT 710 gives "700 Series".
            return [$"{number / 100 * 100} Series"];
        }

        // Four-digit numbers keep their leading two digits: GTX 1650 gives "16 Series", RTX 4090
        // gives "40 Series".
        return [$"{number / 100} Series"];
    }

    /// <inheritdoc />
    public async Task<VendorLookupResult> LookupAsync(
        DriverEntry entry, string? version, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (!Handles(entry))
        {
            return Result(VendorLookupStatus.NotApplicable);
        }

        // A requested version must be in the published form already. A Windows-reported one has to
        // go through TryFromWindowsVersion first.
        if (version is not null && !NvidiaVersion.IsPublishedVersion(version))
        {
            return Result(VendorLookupStatus.Failed, error: "Version demandée invalide.");
        }

        try
        {
            var product = ProductNameOf(entry);
            var productId = await FindProductIdAsync(product, cancellationToken).ConfigureAwait(false);
            if (productId is null)
            {
                return Result(VendorLookupStatus.NotFound, error: "Produit inconnu de NVIDIA : " + product);
            }

            // The "|series" key is only ever written together with the product id in
            // FindProductIdAsync. A non-null id therefore guarantees this key exists.
            var seriesId = _productIds[product + "|series"];
            var url = DriverApi
                + "?func=DriverManualLookup"
                + "&psid=" + seriesId
                + "&pfid=" + productId
                + "&osID=" + OsId()
                + "&languageCode=1033" // English
                + "&beta=0"
                + "&isWHQL=0"
                + "&dltype=-1"
                + "&dch=1"
                + "&upCRD=0"
                + "&qnf=0"
                + "&sort1=0"
                + "&numberOfResults=" + (version is null ? 1 : HistoryDepth);

            var json = await GetAsync(url, cancellationToken).ConfigureAwait(false);
            return ParseDriverResponse(json, product, version);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Result(VendorLookupStatus.Cancelled);
        }
        catch (Exception error)
        {
            return Result(VendorLookupStatus.Failed, error: error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Build 22000 and later is treated as Windows 11. Any lower build gets the Windows 10 id.
    /// </summary>
    int OsId() => _windowsBuild >= 22000 ? WindowsElevenOsId : WindowsTenOsId;

    /// <summary>
    /// Product id for a product name. The likely series are scanned first, then up to
    /// a fixed number of the others, until one lists the product; the answer is kept
    /// for the session.
    /// </summary>
    async Task<int?> FindProductIdAsync(string product, CancellationToken cancellationToken)
    {
        if (_productIds.TryGetValue(product, out var cached))
        {
            return cached;
        }

        // The series list is fetched once per instance. If the fetch throws, _series stays null
        // and the next lookup tries again.
        _series ??= await ReadSeriesAsync(cancellationToken).ConfigureAwait(false);
        var tokens = SeriesTokens(product, out var notebook);
        var likely = _series.Where(series =>
            series.Name.Contains("Notebook", StringComparison.OrdinalIgnoreCase)
                == notebook
            && tokens.Any(token => Regex.IsMatch(
                series.Name,
                @"(?<![\dA-Za-z])" + Regex.Escape(token),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))).ToList();
        // The likely series are all scanned, however many there are, and at most
        // MaximumSeriesScanned of the others after them. A product outside those is reported as
        // NotFound, not Failed.
        var ordered = likely.Concat(_series.Where(series => !likely.Contains(series)).Take(MaximumSeriesScanned));
        foreach (var (seriesName, seriesId) in ordered)
        {
            var xml = await GetAsync(
                LookupApi + "?TypeID=3&ParentID=" + seriesId, cancellationToken).ConfigureAwait(false);
            // Each series scanned costs one HTTP request. A first hit caches both the product id
            // and its series for the session.
            foreach (var (name, id) in ReadValues(System.Xml.Linq.XDocument.Parse(xml)))
            {
                // Whitespace in the service's name is collapsed so it compares equal to
                // ProductNameOf's spelling.
                if (string.Equals(Regex.Replace(name, @"\s+", " "), product, StringComparison.OrdinalIgnoreCase))
                {
                    _productIds[product] = id;
                    _productIds[product + "|series"] = seriesId;
                    return id;
                }
            }
        }

        return null;
    }

    async Task<List<(string Name, int Id)>> ReadSeriesAsync(CancellationToken cancellationToken)
    {
        var xml = await GetAsync(
            LookupApi + "?TypeID=2&ParentID=" + GeForceProductType, cancellationToken).ConfigureAwait(false);
        var series = ReadValues(System.Xml.Linq.XDocument.Parse(xml)).ToList();
        if (series.Count == 0)
        {
            // Throwing here lands in LookupAsync's general catch, so an empty series list surfaces
            // as Failed with this message.
            throw new InvalidDataException("La liste des séries NVIDIA est vide : le format a peut-être changé.");
        }

        return series;
    }

    static IEnumerable<(string Name, int Id)> ReadValues(System.Xml.Linq.XDocument document)
    {
        foreach (var lookupValue in document.Descendants("LookupValue"))
        {
            var name = lookupValue.Element("Name")?.Value;
            if (!string.IsNullOrWhiteSpace(name)
                && int.TryParse(lookupValue.Element("Value")?.Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var id))
            {
                // Names are trimmed so they compare against the normalised product name.
                yield return (name.Trim(), id);
            }
        }
    }

    async Task<string> GetAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the answer from the driver service body. Without a wanted version the
    /// first successful entry is the offer; with one, the entry carrying that version.
    /// An entry with an unrecognised version or download address fails the lookup.
    /// </summary>
    public VendorLookupResult ParseDriverResponse(string json, string productName, string? wantedVersion)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        if (!root.TryGetProperty("IDS", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            return Result(VendorLookupStatus.Failed, error: "Réponse NVIDIA inattendue (liste absente).");
        }

        var sawDriverInfo = false;
        foreach (var entry in entries.EnumerateArray())
        {
            if (!entry.TryGetProperty("downloadInfo", out var info))
            {
                continue;
            }

            // Set for any entry that has downloadInfo, successful or not. This separates "no
            // drivers offered" (NotFound) from a body with no entries at all (Failed).
            sawDriverInfo = true;

            if (Text(info, "Success") != "1")
            {
                continue;
            }

            var version = Text(info, "Version");
            var downloadUrl = Text(info, "DownloadURL");
            // A malformed entry fails the whole lookup, even when a later entry would have
            // matched. Entries whose Success is not "1" are skipped before this check.
            if (!NvidiaVersion.IsPublishedVersion(version) || !IsOfficialDownloadUrl(downloadUrl))
            {
                return Result(
                    VendorLookupStatus.Failed,
                    error: "Réponse NVIDIA inattendue (version ou adresse de téléchargement non reconnue).");
            }

            if (wantedVersion is not null && version != wantedVersion)
            {
                continue;
            }

            var detailsUrl = Text(info, "DetailsURL");
            return Result(
                VendorLookupStatus.Succeeded,
                offer: new VendorDriverOffer(
                    Vendor,
                    Unescape(Text(info, "Name")) ?? "NVIDIA driver",
                    version!,
                    ParseReleaseDate(Text(info, "ReleaseDateTime")),
                    downloadUrl!,
                    IsOfficialDetailsUrl(detailsUrl) ? detailsUrl : null,
                    ParseSize(Text(info, "DownloadURLFileSize")),
                    Text(info, "IsWHQL") == "1",
                    productName));
        }

        // An IDS array with no downloadInfo entries means the body format is not understood.
        if (!sawDriverInfo)
        {
            return Result(VendorLookupStatus.Failed, error: "Réponse NVIDIA inattendue (aucune entrée).");
        }

        return wantedVersion is null
            ? Result(VendorLookupStatus.NotFound, error: "NVIDIA ne propose aucun pilote pour ce produit.")
            : Result(VendorLookupStatus.NotFound, error: "NVIDIA ne propose plus la version " + wantedVersion + ".");
    }

    /// <summary>True for an NVIDIA driver installer hosted over https.</summary>
    public static bool IsOfficialDownloadUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.EndsWith(".download.nvidia.com", StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith("/Windows/", StringComparison.Ordinal)
        && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for an https page on an NVIDIA domain.</summary>
    public static bool IsOfficialDetailsUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("www.nvidia.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".nvidia.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every result is stamped with the time it was produced, including failures.
    /// </summary>
    VendorLookupResult Result(VendorLookupStatus status, VendorDriverOffer? offer = null, string? error = null)
        => new(status, offer, error, _utcNow());

    /// <summary>
    /// Non-string values count as absent. This makes "Success": 1 as a number fail the string
    /// check.
    /// </summary>
    static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>The service's names come URL-encoded.</summary>
    static string? Unescape(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // UnescapeDataString can throw on malformed escapes. In that case the raw text is
            // kept.
            return Uri.UnescapeDataString(text).Trim();
        }
        catch (UriFormatException)
        {
            return text.Trim();
        }
    }

    static DateTime? ParseReleaseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // "Nov 12, 2025" (sometimes behind a weekday prefix).
        var cleaned = text.Trim();
        var space = cleaned.IndexOf(' ');
        if (space == 3 && space + 1 < cleaned.Length && !char.IsDigit(cleaned[space + 1]))
        {
            cleaned = cleaned[(space + 1)..];
        }

        return DateTime.TryParseExact(
            cleaned, "MMM dd, yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed : null;
    }

    static long ParseSize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Zero means the size is unknown: missing or in an unrecognised unit.
            return 0;
        }

        var match = Regex.Match(text, @"^\s*(?<n>\d+(?:\.\d+)?)\s*(?<u>KB|MB|GB)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Binary units are applied and the product is truncated to whole bytes. Example: "512.5
        // MB" gives 512.5 × 1,048,576 = 537,395,200.
        return match.Success
            ? (long)(double.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture)
                * (match.Groups["u"].Value.ToUpperInvariant() switch
                {
                    "KB" => 1024d,
                    "MB" => 1024d * 1024,
                    _ => 1024d * 1024 * 1024,
                }))
            : 0;
    }

    // "GeForce RTX 2080 SUPER" -> RTX 2080; "GeForce GTX 1650 Ti Mobile" -> GTX 1650;
    // "NVIDIA RTX 4500 Ada Generation Laptop GPU" -> RTX 4500.
    static readonly Regex NumberInName = new(
        @"\b(?<prefix>RTX|GTX|GT|MX)\s*(?<number>\d{3,4})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
}
