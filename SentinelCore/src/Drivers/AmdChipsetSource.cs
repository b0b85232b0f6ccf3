using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Driver and download outcome for the official AMD chipset source.
/// </summary>
public sealed record AmdLookupResult(SourceStatus Status, AmdChipsetOffer? Offer, string? InstalledVersion, string? Error);

/// <summary>
/// Reads AMD's official support pages for the most recent chipset package that applies to
/// the installed board, together with the version already installed, so the user sees what
/// is already up to date or what an update would bring.
/// </summary>
/// <remarks>AMD publishes one support page per chipset (am4 family: B550/X570; am5 family:
/// B650/X670) whose download section carries the current package, its size and its release
/// date. A board's chipset is identified from its product name; boards without such a
/// package yield <see cref="SourceStatus.NotApplicable"/>. The installed version is the
/// display version of AMD's own software entry.</remarks>
public sealed class AmdChipsetSource
{
    /// <summary>
    /// Board chipsets referenced by AMD, most specific first so an "X870E" board never falls
    /// back to its "X870" page. The middle part names the official support family.
    /// </summary>
    private static readonly (string Chipset, string Family)[] Chipsets =
    [
        ("X870E", "am5"), ("X870", "am5"), ("B850", "am5"), ("B840", "am5"),
        ("X670E", "am5"), ("X670", "am5"), ("B650E", "am5"), ("B650", "am5"), ("A620", "am5"),
        ("X570", "am4"), ("B550", "am4"), ("A520", "am4"),
        ("X470", "am4"), ("B450", "am4"), ("X370", "am4"), ("B350", "am4"), ("A320", "am4"),
    ];

    private const string SupportBase = "https://www.amd.com/en/support/downloads/drivers.html/chipsets/";

    /// <summary>Publisher every page, installer and installed package must share.</summary>
    public const string RequiredPublisher = "Advanced Micro Devices";

    /// <summary>Display name AMD gives its combined chipset package in Windows.</summary>
    public const string InstalledSoftwareName = "AMD Chipset Software";

    private static readonly Regex DownloadLink = new(
        @"https://drivers\.amd\.com/drivers/(?<file>AMD_Chipset_Software_(?<version>\d+(?:\.\d+){2,4})\.exe)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex FileSize = new(
        @"File Size</strong>\s*<p>\s*(?<size>\d+(?:\.\d+)?)\s*(?<unit>KB|MB|GB)\s*</p>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ReleaseDate = new(
        @"Release Date</strong>\s*<p>\s*(?<date>\d{4}-\d{2}-\d{2})\s*</p>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly HttpClient _http;
    private readonly IInstalledSoftwareReader _software;

    /// <summary>Creates the source over the shared HTTP client and the software reader.</summary>
    public AmdChipsetSource(HttpClient http, IInstalledSoftwareReader software)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _software = software ?? throw new ArgumentNullException(nameof(software));
    }

    /// <summary>Official page for a board product, or null when the chipset is unknown.</summary>
    public static string? PageUrlFor(string? boardProduct)
    {
        if (string.IsNullOrWhiteSpace(boardProduct))
        {
            return null;
        }

        var normalized = boardProduct.ToUpperInvariant();
        // Order matters: the first table entry that matches wins, which is why longer names
        // precede their prefixes.
        foreach (var (chipset, family) in Chipsets)
        {
            // Token boundary: letter suffixes such as "B550A" or "X570S" map to their base
            // chipset, while a longer run of digits does not match.
            if (Regex.IsMatch(normalized, $@"(?<![A-Z0-9]){chipset}(?![0-9])", RegexOptions.CultureInvariant))
            {
                // For example "X570S" gives the page am4/x570.html.
                return $"{SupportBase}{family}/{chipset.ToLowerInvariant()}.html";
            }
        }

        return null;
    }

    /// <summary>Only AMD's own driver hosting is accepted as a download target.</summary>
    public static bool IsOfficialDownloadUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps &&
           uri.Host.Equals("drivers.amd.com", StringComparison.OrdinalIgnoreCase) &&
           Regex.IsMatch(uri.AbsolutePath, @"^/drivers/AMD_Chipset_Software_\d+(\.\d+){2,4}\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Most recent package advertised by an AMD support page together with its own release
    /// date and size, or null when the page carries no recognizable package. Several packages
    /// older than the current one may be linked; the numerically greatest version wins, and
    /// the metadata is the block AMD places right before that link.
    /// </summary>
    public static AmdChipsetOffer? ParsePage(string html, string pageUrl)
    {
        ArgumentNullException.ThrowIfNull(html);

        AmdChipsetOffer? best = null;
        foreach (Match match in DownloadLink.Matches(html))
        {
            var version = match.Groups["version"].Value;
            // A later link replaces the current best only when its version is numerically newer,
            // so equal versions keep the first match's metadata.
            if (best is null || DottedVersion.IsNewer(best.Version, version))
            {
                // Size and date sit in the block just before the download link.
                var before = html[Math.Max(0, match.Index - 900)..match.Index];
                // Only the last size and date before the link are taken, so older metadata further
                // up the 900-character window never overrides the block that belongs to this link.
                var size = FileSize.Matches(before).LastOrDefault() ?? Match.Empty;
                var date = ReleaseDate.Matches(before).LastOrDefault() ?? Match.Empty;
                DateTime? released = date.Success &&
                    DateTime.TryParseExact(date.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var published)
                        ? published
                        : null;
                // A missing size becomes 0 bytes and a missing or malformed date becomes null; the
                // offer is still produced without them.
                best = new AmdChipsetOffer(version, released,
                    size.Success ? ToBytes(size.Groups["size"].Value, size.Groups["unit"].Value) : 0, match.Value, pageUrl);
            }
        }

        // Only a package hosted on AMD's own driver server is a valid offer.
        return best is not null && IsOfficialDownloadUrl(best.DownloadUrl) ? best : null;
    }

    /// <summary>
    /// Display version of AMD's own software entry, the combined chipset package, or null
    /// when absent. The highest version wins when several entries exist.
    /// </summary>
    public static string? ReadInstalledVersion(IReadOnlyList<InstalledSoftware> software)
        => software
            .Where(item => item.Name.Equals(InstalledSoftwareName, StringComparison.OrdinalIgnoreCase) &&
                           DottedVersion.TryParse(item.Version, out _))
            .Select(item => item.Version)
            .OrderByDescending(version => version, new DottedVersionComparer())
            .FirstOrDefault();

    /// <summary>
    /// Facts for the Settings panel: AMD's current chipset package for the board, its
    /// release date and the installed version, with a status telling whether the chipset is
    /// unknown, the lookup was cancelled or AMD's page could not be read.
    /// Read-only.
    /// </summary>
    public async Task<AmdLookupResult> LookupAsync(string? boardProduct, CancellationToken cancellationToken)
    {
        var page = PageUrlFor(boardProduct);
        if (page is null)
        {
            return new AmdLookupResult(SourceStatus.NotApplicable, null, null, null);
        }

        try
        {
            using var response = await _http.GetAsync(page, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var offer = AmdChipsetSource.ParsePage(html, page);
            // The installed software read stays off the caller's context.
            var installed = await System.Threading.Tasks.Task
                .Run(() => AmdChipsetSource.ReadInstalledVersion(_software.Read()), CancellationToken.None)
                .ConfigureAwait(false);
            // A readable page without a recognizable official package is a failure, yet the
            // installed version is still reported.
            return offer is null
                ? new AmdLookupResult(SourceStatus.Failed, null, installed, "page AMD inattendue (aucun paquet chipset reconnu)")
                : new AmdLookupResult(SourceStatus.Succeeded, offer, installed, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new AmdLookupResult(SourceStatus.Cancelled, null, null, null);
        }
        catch (Exception error)
        {
            // Failure results carry no installed version because the error may have occurred
            // before it was read.
            return new AmdLookupResult(SourceStatus.Failed, null, null, error.GetBaseException().Message);
        }
    }

    private static long ToBytes(string value, string unit)
    {
        // Sizes use binary multiples: "2.5 MB" gives 2.5 × 1048576 = 2621440 bytes, with the
        // fraction truncated by the cast.
        var number = double.Parse(value, CultureInfo.InvariantCulture);
        // Any unit other than KB or MB is treated as GB; the page regex only captures these three.
        var factor = unit.ToUpperInvariant() switch
        {
            "KB" => 1024d,
            "MB" => 1024d * 1024d,
            _ => 1024d * 1024d * 1024d,
        };
        return (long)(number * factor);
    }

    /// <summary>Segment-wise numeric comparison of dotted version strings.</summary>
    private sealed class DottedVersionComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // A string that fails to parse is compared with whatever TryParse leaves in the out
            // value.
            DottedVersion.TryParse(x, out var left);
            DottedVersion.TryParse(y, out var right);
            for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
            {
                if (left[index] != right[index])
                {
                    return left[index].CompareTo(right[index]);
                }
            }

            return left.Length.CompareTo(right.Length);
        }
    }
}
