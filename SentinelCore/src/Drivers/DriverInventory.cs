using System.Globalization;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Pure logic behind the driver manager.
///
/// The enumeration itself lives in the Windows-specific driver provider.
/// Everything here is platform independent, so it is unit tested against
/// plain data instead of live drivers.
/// </summary>
public static class DriverInventory
{
    /// <summary>
    /// A driver released within this many months is current, bound inclusive.
    /// </summary>
    public const int RecentMaximumMonths = 12;

    /// <summary>
    /// Past this many months even an untouched driver deserves a look: the
    /// update hasn't gone anywhere, it's just never been installed.
    /// </summary>
    public const int NormalMaximumMonths = 24;

    /// <summary>
    /// Devices can carry driver-store entries from years before any plausible
    /// device existed. Windows fills those in as Jan 1 1601 (0xFFFFFFFF in the
    /// DriverDate field) rather than leaving them null, which would put one
    /// ancient entry above every real driver on the machine.
    /// </summary>
    private static readonly DateTime EarliestPlausibleDate = new(1995, 1, 1);

    /// <summary>
    /// Matching is deterministic: the same inputs always produce the same
    /// entries in the same order, so the view doesn't reshuffle between scans.
    /// </summary>
    public static DriverInventorySnapshot Build(IEnumerable<RawDriver> drivers, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(drivers);

        var total = 0;
        var microsoft = 0;
        var discarded = 0;

        // Grouping key: category, device name, vendor, version and the
        // day-granular date.
        var groups = new Dictionary<string, Group>(StringComparer.Ordinal);

        foreach (var raw in drivers)
        {
            if (string.IsNullOrWhiteSpace(raw.DeviceName))
            {
                // Without a readable device name the row can't be shown, so
                // it's left out rather than shipped as an empty string.
                continue;
            }

            // Rows without a device name are skipped before this count, so the total covers only
            // nameable rows, including the Microsoft ones and those discarded below.
            total++;

            // Microsoft drivers are counted but never grouped, so they are missing from the
            // entries and show up only in the snapshot's Microsoft count.
            if (IsMicrosoftDriver(raw))
            {
                microsoft++;
                continue;
            }

            var name = raw.DeviceName.Trim();
            var category = Classify(raw);
            var vendor = NormalizeVendor(raw.ProviderName, raw.Manufacturer);
            var version = (raw.Version ?? string.Empty).Trim();
            var date = NormalizeDate(raw.Date);

            if (vendor.Length == 0 && version.Length == 0 && date is null)
            {
                // Nothing at all to tell drivers apart: every such row would
                // merge into one empty group listing an unrelated pile of
                // devices.
                discarded++;
                continue;
            }

            // Key fields are joined with '|' and the date is written as yyyyMMdd, so two copies
            // dated the same day share a group whatever their time of day; a missing date becomes
            // an empty last field rather than a separate marker.
            var key = string.Join('\u007c', (int)category, name, vendor, version,
                date?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty);

            if (!groups.TryGetValue(key, out var group))
            {
                group = new Group(name, category, vendor, version, date);
                groups[key] = group;
            }

            group.Count++;

            if (!string.IsNullOrWhiteSpace(raw.InfName))
            {
                // The first non-blank INF name seen for the group is kept, and later copies do not
                // replace it.
                group.InfName ??= raw.InfName.Trim();
            }

            // One unsigned copy marks the whole group unsigned; otherwise the
            // first known answer stands.
            group.IsSigned = group.IsSigned == false || raw.IsSigned == false ? false : group.IsSigned ?? raw.IsSigned;

            if (!string.IsNullOrWhiteSpace(raw.HardwareId))
            {
                // Hardware IDs are collected in a case-insensitive sorted set, so repeated or
                // differently cased IDs are stored once and come out in a stable order.
                group.HardwareIds.Add(raw.HardwareId.Trim());
            }
        }

        var entries = groups
            .Values
            .Select(group =>
            {
                var age = AgeInMonths(group.Date, nowUtc);
                return new DriverEntry(
                    group.Name,
                    group.Category,
                    group.Vendor,
                    group.Version,
                    group.Date,
                    age,
                    AgeBand(age),
                    group.Count,
                    group.InfName,
                    group.IsSigned,
                    group.HardwareIds.ToArray());
            })
            // By category, then oldest first within it, unknown dates last,
            // and the name as the final tie-breaker.
            .OrderBy(entry => (int)entry.Category)
            .ThenBy(entry => entry.Date is null ? 1 : 0)
            .ThenBy(entry => entry.Date)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new DriverInventorySnapshot(
            nowUtc,
            entries,
            microsoft,
            discarded,
            total);
    }

    /// <summary>
    /// Whether a driver is a Microsoft part, judged by its *provider*.
    ///
    /// The provider field is what actually shipped the driver, while the
    /// Manufacturer field is whatever the INF claims, so matching on the
    /// manufacturer would hide real OEM drivers as "Microsoft".
    ///
    /// When the provider is missing the manufacturer is used instead, and
    /// there both "Microsoft" and the "(Standard ...)" placeholders count.
    /// </summary>
    public static bool IsMicrosoftDriver(RawDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        // A non-blank provider settles the question by itself, so the manufacturer is consulted
        // only when the provider is missing or blank.
        return !string.IsNullOrWhiteSpace(driver.ProviderName)
            ? StartsWith(driver.ProviderName, "Microsoft")
            : StartsWith(driver.Manufacturer, "Microsoft") || StartsWith(driver.Manufacturer, "(Standard");
    }

    /// <summary>
    /// Reduces a provider/manufacturer pair to a single vendor name for
    /// display and grouping.
    ///
    /// The provider comes first: it is what actually shipped the driver,
    /// where the manufacturer is just the brand printed on the INF.
    /// </summary>
    public static string NormalizeVendor(string? provider, string? manufacturer)
    {
        var raw = string.IsNullOrWhiteSpace(provider) ? manufacturer ?? string.Empty : provider;
        raw = raw.Trim();

        if (raw.Length == 0)
        {
            return string.Empty;
        }

        var key = raw.ToLowerInvariant();

        // A bare "AMD" or "AMD ..." provider, matched as a whole word so that
        // names merely containing those letters are left alone.
        if (key == "amd" || key.StartsWith("amd ", StringComparison.Ordinal))
        {
            return "AMD";
        }

        // Aliases are compared by substring in array order and the first hit wins, so a more
        // specific needle has to come before any shorter one it contains.
        foreach (var (needle, canonical) in VendorAliases)
        {
            if (key.Contains(needle, StringComparison.Ordinal))
            {
                return canonical;
            }
        }

        // Drop the punctuation-and-suffix noise ("Contoso Corporation" ->
        // "Contoso")
        var stripped = CompanySuffix.Replace(raw, string.Empty).Trim().TrimEnd(',', '.').Trim();
        return stripped.Length == 0 ? raw : stripped;
    }

    /// <summary>
    /// Maps a device's setup class to a category, falling back to a device-name
    /// heuristic for the generic "Unknown" / "SoftwareDevice" / "Extension"
    /// classes that OEM utilities (and some vendors) use.
    /// </summary>
    public static DriverCategory Classify(RawDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        var cls = (driver.DeviceClass ?? string.Empty).Trim().ToUpperInvariant();

        var byClass = cls switch
        {
            "DISPLAY" => DriverCategory.Graphics,
            "NET" => DriverCategory.Network,
            "MEDIA" or "AUDIOENDPOINT" or "AUDIOPROCESSINGOBJECT" => DriverCategory.Audio,
            "SYSTEM" or "PROCESSOR" or "SECURITYDEVICES" => DriverCategory.Chipset,
            "HDC" or "STORAGEVOLUME" or "VOLUME" or "DISKDRIVE" or "SCSIADAPTER" => DriverCategory.Storage,
            "BLUETOOTH" => DriverCategory.Bluetooth,
            "USB" or "MOUSE" or "USBDEVICE" or "HIDCLASS" or "KEYBOARD" or "HIDCLASSDEVICE" => DriverCategory.Peripheral,
            "PRINTER" or "PRINTQUEUE" => DriverCategory.Printer,
            _ => DriverCategory.Other,
        };

        // The name heuristic runs only for classes that matched nothing and are listed as generic;
        // an unrecognised specific class stays Other without looking at the name.
        if (byClass != DriverCategory.Other || !GenericClasses.Contains(cls))
        {
            return byClass;
        }

        // Name hints are tried in array order, so a device name holding both "audio" and
        // "bluetooth" is classed as Audio.
        var name = driver.DeviceName.ToLowerInvariant();
        foreach (var (needle, category) in NameHints)
        {
            if (name.Contains(needle, StringComparison.Ordinal))
            {
                return category;
            }
        }

        return DriverCategory.Other;
    }

    /// <summary>Months between a driver's date and <paramref name="nowUtc"/>, or null when the date is unknown.</summary>
    public static int? AgeInMonths(DateTime? date, DateTime nowUtc)
    {
        var normalized = NormalizeDate(date);
        if (normalized is null)
        {
            return null;
        }

        var driverDate = normalized.Value;
        // Calendar difference before the day check: a driver dated 2023-03-20 checked on
        // 2024-03-10 gives 12 here, and the day check below lowers it to 11.
        var months = (nowUtc.Year - driverDate.Year) * 12 + nowUtc.Month - driverDate.Month;

        // Only whole months count: a month boundary not yet reached by the
        // day of the month doesn't add a month.
        if (nowUtc.Day < driverDate.Day)
        {
            months--;
        }

        // A date after nowUtc would give a negative count, so it is clamped to zero and lands in
        // the Recent band.
        return Math.Max(0, months);
    }

    public static DriverAgeBand AgeBand(int? months)
    {
        if (months is null)
        {
            return DriverAgeBand.Unknown;
        }

        return months.Value switch
        {
            <= RecentMaximumMonths => DriverAgeBand.Recent,
            > NormalMaximumMonths => DriverAgeBand.Old,
            _ => DriverAgeBand.Normal,
        };
    }

    /// <summary>
    /// Dates Windows fills in when it has nothing real to report.
    ///
    /// Null, Jan 1 1601 -- the 0xFFFFFFFF DriverDate fill value -- and anything
    /// before any plausible device existed are all "unknown date" rather than
    /// dates, because they'd otherwise shift a driver into the worst band.
    /// </summary>
    private static DateTime? NormalizeDate(DateTime? date)
    {
        // The 1601 fill value falls below this cutoff, so it, along with any other date earlier
        // than 1995, counts as unknown.
        if (date is null || date.Value < EarliestPlausibleDate)
        {
            return null;
        }

        // Day-granular: a sub-day difference between two copies of the same
        // driver's date value must not split the group.
        return date.Value.Date;
    }

    /// <summary>
    /// Leading whitespace is ignored and case does not matter, so " microsoft Corp" counts as a
    /// Microsoft prefix.
    /// </summary>
    private static bool StartsWith(string? text, string prefix) =>
        !string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private sealed class Group(string name, DriverCategory category, string vendor, string version, DateTime? date)
    {
        public string Name { get; } = name;

        public DriverCategory Category { get; } = category;

        public string Vendor { get; } = vendor;

        public string Version { get; } = version;

        public DateTime? Date { get; } = date;

        public int Count { get; set; }

        public string? InfName { get; set; }

        public bool? IsSigned { get; set; }

        /// <summary>
        /// The set is ordered case-insensitively, and that ordering becomes the array order in each
        /// entry.
        /// </summary>
        public SortedSet<string> HardwareIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly Regex CompanySuffix = new(
        @"[,\s]+(inc\.?|incorporated|corp\.?|corporation|co\.?,?\s*ltd\.?|ltd\.?|llc|gmbh|s\.?a\.?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Known vendors, matched by containment against the lower-cased provider
    /// string; the first match wins. Matching is case blind because INF
    /// writers capitalise these inconsistently.
    /// </summary>
    private static readonly (string Needle, string Canonical)[] VendorAliases =
    [
        ("advanced micro devices", "AMD"),
        ("mediatek", "MediaTek"),
        ("nvidia", "NVIDIA"),
        ("realtek", "Realtek"),
        ("intel", "Intel"),
        ("logitech", "Logitech"),
        ("corsair", "Corsair"),
        ("apple", "Apple"),
        ("qualcomm", "Qualcomm"),
        ("broadcom", "Broadcom"),
        ("asmedia", "ASMedia"),
        ("gigabyte", "Gigabyte"),
        ("microsoft", "Microsoft"),
    ];

    /// <summary>
    /// Setup classes that say nothing about what the device is, so the
    /// device name has to stand in for them.
    /// </summary>
    private static readonly string[] GenericClasses = ["", "SOFTWARECOMPONENT", "SOFTWAREDEVICE", "EXTENSION", "UNKNOWN"];

    private static readonly (string Needle, DriverCategory Category)[] NameHints =
    [
        ("audio", DriverCategory.Audio),
        ("bluetooth", DriverCategory.Bluetooth),
        ("geforce", DriverCategory.Graphics),
        ("radeon", DriverCategory.Graphics),
        ("ethernet", DriverCategory.Network),
        ("wi-fi", DriverCategory.Network),
        ("wifi", DriverCategory.Network),
    ];
}
