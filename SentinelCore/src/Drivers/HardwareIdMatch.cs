using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Decides whether a driver entry's own package names this machine's device better
/// than the driver already in the tree — the rule that lets the catalogue retire an
/// update even when every version number says it is newer.
/// </summary>
/// <remarks>
/// <para>
/// <b>The case this handles.</b> Two catalogue entries, AMD's chipset-utility bundle
/// (27 Jul 2017) and its GPIO-utility bundle (also 27 Jul 2017), both scan true on the
/// same Family 19h machine because both compare only by date and version, and Windows
/// reports the installed sibling as 31.07.2017 with a Basic version. Neither entry names
/// a device this machine has, and each is staged to replace the other with an identical
/// stale driver. The signal already on the table is the INF the bundle stages: a package
/// that names this machine's PCI id is for this machine, and one that names another id is
/// not — independent of both dates, which are identical here and mean nothing.
/// </para>
/// <para>
/// <b>Why this does not undo the AMD bundle path.</b> The test is whether the entry's
/// package names <b>this machine</b>, not whether it names <b>AMD</b> — legitimate AMD
/// updates are recognised by their INF ids the same way, and the same field is honest on
/// Intel, NVIDIA, Realtek, and DELL entries that already declare theirs.
/// </para>
/// <para>
/// <b>Best id wins, not any id.</b> One bundle names its ACPI id (<c>\_SB.GIO0</c>) once
/// in a header and its PCI id in the product table; taking the entry because <i>some</i>
/// id matched would re-admit it. The rank of the best <i>matching</i> id is held on each
/// side; the entry is withheld when its package names none of the device's spellings, or
/// when the package's best is strictly poorer than the installed driver's. An unreadable
/// installed INF is "unknown" and never withholds an entry on its own.
/// </para>
/// <para>
/// <b>Revision and subsystem tokens are dropped first.</b> A package commonly catalogues
/// the bare <c>VEN_/DEV_</c> id (<c>PCI\VEN_1022&amp;DEV_1600</c>) while the device reports
/// the same id with a revision suffix, and a handful declare a subsystem the device does
/// not echo. Either difference would otherwise read as a mismatch and permit an update on
/// exactly the files that are meant to stay. Comparison is case-insensitive.
/// </para>
/// </remarks>
public static class HardwareIdMatch
    {
    /// <summary>The revision token an id may carry after its device id.</summary>
    private static readonly Regex Revision = new("&REV_[0-9A-F]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The subsystem token an id may carry after its device id.</summary>
    private static readonly Regex Subsystem = new("&SUBSYS_[0-9A-F]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Whole hardware-id tokens inside an INF or PnP document.</summary>
    private static readonly Regex IdToken = new(
        @"(?:HDAUDIO|INTELAUDIO|PCI|USB|ACPI|HID|SWC)\\[A-Za-z0-9_&.\-]+",
        RegexOptions.IgnoreCase
        | RegexOptions.Compiled
        | RegexOptions.CultureInvariant);

    /// <summary>
    /// The candidate spellings of one id, most specific first and the bare form last, so a
    /// plain <c>PCI\VEN_1022&amp;DEV_1600</c> and the same device reporting
    /// <c>PCI\VEN_1022&amp;DEV_1600&amp;REV_01</c> compare equal while a revision-qualified
    /// package id is still preferred when both sides carry one.
    /// </summary>
    /// <param name="hardwareId">A hardware or compatible id, any bus.</param>
    /// <returns>Distinct spellings in preference order; never empty for a non-empty input.</returns>
    public static IReadOnlyList<string> Variants(string hardwareId)
        {
        ArgumentException.ThrowIfNullOrWhiteSpace(hardwareId);
        var full = hardwareId.Trim();
        // The revision and subsystem tokens are removed separately and then together. For
        // PCI\VEN_1022&DEV_1600&SUBSYS_X&REV_01 this yields four spellings, ranked 0 (full) to 3
        // (bare).
        var noRevision = Revision.Replace(full, string.Empty);
        var noSubsystem = Subsystem.Replace(full, string.Empty);
        var bare = Revision.Replace(noSubsystem, string.Empty);
        // Lowercasing before Distinct collapses spellings that were identical, so an id without
        // tokens yields a single entry at rank 0.
        return new[] { full, noRevision, noSubsystem, bare }
            .Select(id => id.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        }

    /// <summary>
    /// The best spelling rank of any of <paramref name="supported"/>'s own id against the
    /// rank list, or <c>-1</c> when none of them is named. Lower is more specific.
    /// </summary>
    /// <param name="supported">Ids the candidate declares it supports.</param>
    /// <param name="variants">Its matchable package ids, from <see cref="Variants"/>.</param>
    /// <returns>The strongest matching rank, or <c>-1</c> for no match.</returns>
    public static int BestRank(IEnumerable<string> supported, IReadOnlyList<string> variants)
        {
        int best = -1;
        foreach (string id in supported)
            {
            // Each id is trimmed, its tokens are dropped as the device's are, and each spelling is
            // compared case-insensitively. The list index is the rank, so a smaller number means a
            // more specific match.
            if (string.IsNullOrWhiteSpace(id))
                continue;
            foreach (string spelling in Variants(id))
                {
                int rank = IndexOf(variants, spelling);
                // Keeps the lowest rank across all ids, so one weak match elsewhere cannot override a
                // stronger one.
                if (rank >= 0 && (best < 0 || rank < best))
                    best = rank;
                }
            }

        return best;
        }

    /// <summary>
    /// Extracts hardware ids from an INF's <c>Models</c> lines or a PnP function driver's
    /// <c>HardwareID</c> field, in whatever quoting the author chose.
    /// </summary>
    /// <remarks>
    /// Both formats spell a hardware id as <c>HDAUDIO\FUNC_01&amp;VEN_10EC…</c>, which this
    /// scan keys on regardless of delimiter.
    /// </remarks>
    /// <param name="infText">Any text in which staged packages declare their ids.</param>
    /// <returns>Distinct ids in first-seen order.</returns>
    public static IReadOnlyList<string> FromInf(string infText)
        {
        ArgumentNullException.ThrowIfNull(infText);
        // Only ids under the listed bus prefixes are found. Results are lowercased so they compare
        // directly with Variants output.
        return IdToken
            .Matches(infText)
            .Select(match => match.Value.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        }

    /// <summary>
    /// Whether <paramref name="entry"/>'s package names this machine's device at least as
    /// well as <paramref name="installedInfText"/> does. A <c>null</c> installed text is
    /// "unknown" and answers <see cref="CatalogApplicability.Applies"/> when the package
    /// names the device; a package that names none of its spellings does not apply.
    /// </summary>
    /// <param name="entry">The candidate and where it fetches its package from.</param>
    /// <param name="packageIds">
    /// The ids the entry's own package names, from <see cref="FromInf"/> over its INF text
    /// or its <c>HardwareID</c>.
    /// </param>
    /// <param name="installedInfText">
    /// The installed driver's staged INF, or <c>null</c> when none could be read.
    /// </param>
    /// <returns>Whether the entry applies to this machine.</returns>
    public static CatalogApplicability Assess(
        DriverEntry entry,
        IEnumerable<string> packageIds,
        string? installedInfText)
        {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(packageIds);

        // Only the first non-blank hardware id of the entry is used as the device; an entry with
        // none never applies.
        var device = entry.HardwareIds.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        if (device is null)
            return CatalogApplicability.NotApplicable;

        var variants = Variants(device);
        var package = BestRank(packageIds, variants);
        if (package < 0)
            return CatalogApplicability.NotApplicable;

        // A null installed INF, or one naming none of the device spellings, counts as -1, meaning
        // unknown.
        var installed = installedInfText is null
            ? -1
            : BestRank(FromInf(installedInfText), variants);
        // Ties favour the package. Example: package rank 1 against installed rank 0 gives
        // NotBetterMatch, while rank 0 against rank 0 gives Applies.
        return installed < 0 || package <= installed
            ? CatalogApplicability.Applies
            : CatalogApplicability.NotBetterMatch;
        }

    /// <summary>Position of <paramref name="id"/> in the ranked list, or <c>-1</c>.</summary>
    private static int IndexOf(IReadOnlyList<string> variants, string id)
        {
        // Linear scan; variant lists hold at most four entries.
        for (var rank = 0; rank < variants.Count; rank++)
            if (variants[rank].Equals(id, StringComparison.OrdinalIgnoreCase))
                return rank;
        return -1;
        }
    }
