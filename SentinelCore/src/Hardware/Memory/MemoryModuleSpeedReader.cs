using System.Text.RegularExpressions;

namespace Sentinel.Core.Hardware.Memory;

/// <summary>One DIMM's speed fields as <c>Win32_PhysicalMemory</c> reports them. Pure, so it
/// can be built directly in tests without WMI.</summary>
/// <param name="DeviceLocator">Enclosure slot label, e.g. "DIMM_A2". Kept only for diagnostics.</param>
/// <param name="PartNumber">Module part number.</param>
/// <param name="ConfiguredSpeedMhz"><c>Win32_PhysicalMemory.ConfiguredClockSpeed</c> — the
/// clock the installed RAM is actually running at.</param>
/// <param name="SmbiosSpeedMhz"><c>Win32_PhysicalMemory.Speed</c> — the speed the module
/// reports to the BIOS.</param>
/// <param name="FormFactor"><c>Win32_PhysicalMemory.FormFactor</c>; the SMBIOS value 8 is a
/// desktop DIMM, and an OEM laptop DIMM reports something else there.</param>
public sealed record MemoryModuleSpeedInfo(string DeviceLocator, string PartNumber, int? ConfiguredSpeedMhz, int? SmbiosSpeedMhz, int? FormFactor);

/// <summary>Raised when the installed memory is running well below what its own modules are
/// capable of.</summary>
public sealed record MemorySpeedAdvice(int ConfiguredMhz, int RatedMhz);

/// <summary>
/// Decides whether installed memory is running below its rated speed. The rating is taken from
/// the module's part number and from <c>Win32_PhysicalMemory.Speed</c>, whichever is higher.
/// </summary>
public static class MemorySpeedAdvisor
{
    /// <summary>The finding code shared by the Overview card and the diagnostics JSON, so there
    /// is exactly one definition of a speed problem.</summary>
    public const string AdviceCode = "MemoryBelowRatedSpeed";

    /// <summary>Configured speed at or below this share of the rating is raised as a finding. A
    /// smaller gap is usually a rounding or timing artefact rather than a setting to correct.</summary>
    public const double MaximumRatio = 0.8;

    /// <summary><c>Win32_PhysicalMemory.FormFactor</c> 8, the SMBIOS "DIMM" value. Only such
    /// modules are evaluated, because other modules' part numbers are vendor-specific and would
    /// otherwise be read as desktop speed grades.</summary>
    private const int DimmFormFactor = 8;

    /// <summary>
    /// Configured speeds outside this range are treated as unreadable, and a single such module
    /// declines the whole evaluation.
    /// </summary>
    private const int MinimumPlausibleMhz = 800;
    private const int MaximumPlausibleMhz = 9000;

    /// <summary>Below this, a part number is read as a module size rather than as a speed.</summary>
    private const int MinimumPlausibleRatedMhz = 1600;

    // Each regex matches one vendor's module numbering scheme; the captured group is the speed field.
    private static readonly Regex Corsair = new(@"^CM[A-Z]{1,3}\d{1,3}G[XD][45]M\d[A-Z]?(\d{4})C\d{1,2}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// G.Skill puts the speed as four literal digits, so the capture is parsed directly. Kingston
    /// and Ballistix use two-digit codes, which must be listed in TwoDigitSpeeds or they yield
    /// null.
    /// </summary>
    private static readonly Regex GSkill = new(@"^F[45]-(\d{4})[A-Z]\d{1,4}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex KingstonHyperX = new(@"^(?:KF|HX)[45](\d{2})[A-Z]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Ballistix = new(@"^BL[SK]?\d{1,2}G(\d{2})C\d{1,2}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Two-digit speed codes used in part numbers, mapped to their speed in MHz.</summary>
    private static readonly Dictionary<string, int> TwoDigitSpeeds = new(StringComparer.Ordinal)
    {
        ["21"] = 2133, ["24"] = 2400, ["26"] = 2666, ["29"] = 2933,
        ["30"] = 3000, ["32"] = 3200, ["34"] = 3466, ["36"] = 3600,
        ["37"] = 3733, ["38"] = 3800, ["40"] = 4000, ["41"] = 4133,
        ["42"] = 4266, ["44"] = 4400, ["46"] = 4600, ["48"] = 4800,
        ["52"] = 5200, ["54"] = 5400, ["56"] = 5600, ["58"] = 5800,
        ["60"] = 6000, ["62"] = 6200, ["64"] = 6400, ["66"] = 6600,
        ["68"] = 6800, ["72"] = 7200, ["76"] = 7600, ["80"] = 8000,
    };

    /// <summary>The module's rated speed from its part number, or null when the part number
    /// carries none.</summary>
    public static int? RatedSpeedFromPartNumber(string? partNumber)
    {
        if (string.IsNullOrWhiteSpace(partNumber))
        {
            return null;
        }

        // Trim and upper-case first, because every pattern is anchored with ^ and written in upper
        // case.
        var normalized = partNumber.Trim().ToUpperInvariant();

        // The vendor patterns are tried in order and the first successful match returns. A match
        // whose speed is implausible returns null rather than falling through to the next pattern.
        var match = Corsair.Match(normalized);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var corsairSpeed))
        {
            return PlausibleRated(corsairSpeed);
        }

        match = GSkill.Match(normalized);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var gSkillSpeed))
        {
            return PlausibleRated(gSkillSpeed);
        }

        match = KingstonHyperX.Match(normalized);
        if (match.Success && TwoDigitSpeeds.TryGetValue(match.Groups[1].Value, out var kingstonSpeed))
        {
            return PlausibleRated(kingstonSpeed);
        }

        match = Ballistix.Match(normalized);
        if (match.Success && TwoDigitSpeeds.TryGetValue(match.Groups[1].Value, out var ballistixSpeed))
        {
            return PlausibleRated(ballistixSpeed);
        }

        return null;
    }

    /// <summary>Null unless memory is installed and its configured speed is at or below
    /// <see cref="MaximumRatio"/> of what the installed modules are rated for — and unless every
    /// module's configured speed could be read; a partially readable set is reported as absent
    /// rather than as a finding built on half the data.</summary>
    public static MemorySpeedAdvice? Evaluate(IReadOnlyList<MemoryModuleSpeedInfo>? modules)
    {
        if (modules is null || modules.Count == 0)
        {
            return null;
        }

        // Every module must be a desktop DIMM. A single other module is enough to decline the
        // whole warning.
        if (modules.Any(module => module.FormFactor != DimmFormFactor))
        {
            return null;
        }

        int? configured = null;
        int? rated = null;
        foreach (var module in modules)
        {
            if (module.ConfiguredSpeedMhz is not { } configuredMhz
                || configuredMhz < MinimumPlausibleMhz
                || configuredMhz > MaximumPlausibleMhz)
            {
                return null;
            }

            // The slowest configured module stands for the whole set, since mixed modules run at
            // the lowest common clock.
            configured = configured is null ? configuredMhz : Math.Min(configured.Value, configuredMhz);

            // The reported speed only counts when it is above the configured speed; the higher of
            // it and the part-number rating is the module's rating.
            var smbiosRated = module.SmbiosSpeedMhz is { } smbiosMhz && smbiosMhz > configuredMhz ? PlausibleRated(smbiosMhz) : null;
            var moduleRated = MaxOf(smbiosRated, RatedSpeedFromPartNumber(module.PartNumber));
            if (moduleRated is { } moduleRatedMhz)
            {
                // The lowest rating across modules is kept, so one slower-rated module lowers the
                // bar for all. Modules with no readable rating are skipped and do not veto the
                // result.
                rated = rated is null ? moduleRatedMhz : Math.Min(rated.Value, moduleRatedMhz);
            }
        }

        // Null when no module yielded a rating, so a warning never fires without a known rating.
        if (configured is not { } configuredSpeed || rated is not { } ratedSpeed)
        {
            return null;
        }

        // Example: configured 2133 against rated 3200 gives a limit of 3200 × 0.8 = 2560, so 2133
        // is raised. Configured 2666 is above that limit, so it is not.
        return configuredSpeed <= ratedSpeed * MaximumRatio ? new MemorySpeedAdvice(configuredSpeed, ratedSpeed) : null;
    }

    /// <summary>
    /// Rejects ratings below 1600 MHz or above 9000 MHz. A Corsair capture of "0016" returns null,
    /// not 16 MHz, so a size digit is never taken as a rating.
    /// </summary>
    private static int? PlausibleRated(int? speed) => speed is { } value && value >= MinimumPlausibleRatedMhz && value <= MaximumPlausibleMhz
        ? value
        : null;

    /// <summary>
    /// When only one value is present it is returned unchanged, and null is returned only when both
    /// are null.
    /// </summary>
    private static int? MaxOf(int? first, int? second) => first is { } a
        ? second is { } b ? Math.Max(a, b) : first
        : second;
}
