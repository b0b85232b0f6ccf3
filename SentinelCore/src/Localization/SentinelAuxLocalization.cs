/*
 * Supplies translated UI strings from per-language JSON catalogs embedded in the assembly and
 * loaded once on first use. The active language comes from an explicit code, then from a
 * preference JSON file, then from the system UI culture, and otherwise English. Instance reads
 * re-resolve the preference at most every two seconds and only when the file's write time has
 * changed, so editing the file switches language at run time. Lookups fall back from the active
 * language to English, then French, then the bracketed key.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Sentinel.Core.Localization;
using System.Text.Json.Serialization;

/// <summary>
/// UI-only localization for the standalone auxiliary window.
/// </summary>
public sealed class SentinelAuxLocalization
{
    private static readonly TimeSpan PreferenceRecheck = TimeSpan.FromSeconds(2);
    private readonly object _gate = new();
    private readonly string? _explicitLanguage;
    private readonly string _preferencePath;
    private readonly Func<CultureInfo> _systemCulture;
    private readonly Func<DateTime> _utcNow;
    private string _language = "en";
    private DateTime _preferenceStamp = DateTime.MinValue;
    private DateTime _lastCheckUtc = DateTime.MinValue;
    /// <summary>
    /// With _loaded false and both stamps at MinValue, the first Refresh always resolves the
    /// language.
    /// </summary>
    private bool _loaded;

    public SentinelAuxLocalization(
        string? explicitLanguage = null,
        string? preferencePath = null,
        Func<CultureInfo>? systemCulture = null,
        Func<DateTime>? utcNow = null)
    {
        // An unsupported explicit code normalizes to null and is then ignored, so the preference
        // file and culture are used instead.
        _explicitLanguage = Normalize(explicitLanguage);
        _preferencePath = preferencePath ?? DefaultPreferencePath;
        _systemCulture = systemCulture ?? (() => CultureInfo.CurrentUICulture);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public static IReadOnlyList<string> Languages { get; } =
    [
        "fr", "en", "es", "de", "it", "pt", "ru", "ja", "zh-CN",
    ];

    public static string DefaultPreferencePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EldeVo",
        "Sentinel",
        "language.json");

    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>
        Catalogs = new(LoadCatalogs);

    public string ActiveLanguage
    {
        get
        {
            Refresh();
            return _language;
        }
    }

    public string Get(string key)
    {
        var language = ActiveLanguage;
        // Example: with "de" active and a key only in the French catalog, German and English miss
        // and the French text is returned.
        foreach (var candidate in new[] { language, "en", "fr" })
        {
            if (Catalogs.Value.TryGetValue(candidate, out var catalog) &&
                catalog.TryGetValue(key, out var value))
            {
                return value;
            }
        }

        return "[" + key + "]";
    }

    /// <summary>
    /// Placeholders are filled with invariant culture, so numbers keep "." as decimal separator in
    /// every language.
    /// </summary>
    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.InvariantCulture, Get(key), arguments);

    /// <summary>
    /// An unsupported or blank code falls back to the English catalog; an empty dictionary is
    /// returned only when that catalog was not embedded.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Catalog(string language) =>
        Catalogs.Value.TryGetValue(Normalize(language) ?? "en", out var catalog)
            ? catalog
            : new Dictionary<string, string>();

    public static string ResolveLanguage(
        string? explicitLanguage,
        string? preferencePath,
        CultureInfo? systemCulture)
    {
        var explicitNormalized = Normalize(explicitLanguage);
        if (explicitNormalized is not null) return explicitNormalized;

        var preferenceValue = ReadPreference(preferencePath, out _);
        if (preferenceValue is not null) return preferenceValue;

        return Normalize(systemCulture?.Name) ??
               Normalize(systemCulture?.TwoLetterISOLanguageName) ??
               "en";
    }

    /// <summary>
    /// Maps a code onto an entry of Languages or null: "de_AT" gives "de", any code starting with
    /// "zh" gives "zh-CN", and "xx" gives null.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;

        var normalized = code.Trim();
        if (normalized.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-CN";

        var primary = normalized.Split('-', '_')[0];
        return Languages.FirstOrDefault(language =>
            string.Equals(language, primary, StringComparison.OrdinalIgnoreCase));
    }

    private void Refresh()
    {
        lock (_gate)
        {
            if (_explicitLanguage is not null)
            {
                _language = _explicitLanguage;
                _loaded = true;
                return;
            }

            var now = _utcNow();
            // Throttles the file probe: calls within two seconds of the last check reuse the
            // current language.
            if (_loaded && now - _lastCheckUtc < PreferenceRecheck) return;
            _lastCheckUtc = now;

            // A missing file stamps as MinValue, so deleting the preference counts as a change and
            // switches back to the system culture.
            var stamp = File.Exists(_preferencePath) ? File.GetLastWriteTimeUtc(_preferencePath) : DateTime.MinValue;
            if (_loaded && stamp == _preferenceStamp) return;

            _preferenceStamp = stamp;
            _language = ResolveLanguage(null, _preferencePath, _systemCulture());
            _loaded = true;
        }
    }

    /// <summary>
    /// Takes the first string property named language, case-insensitively, from the root object; a
    /// missing file, a read error, invalid JSON or a non-object root all yield null.
    /// </summary>
    private static string? ReadPreference(string? path, out bool exists)
    {
        exists = false;
        try
        {
            if (!File.Exists(path)) return null;
            exists = true;

            // The share flags let another process write or delete the file while it is being read.
            using var stream = new FileStream(path!, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "language", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    return Normalize(property.Value.GetString());
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidOperationException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// A language without an embedded resource is skipped, and a resource containing JSON null
    /// becomes an empty catalog.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadCatalogs()
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var language in Languages)
        {
            using var stream = typeof(SentinelAuxLocalization).Assembly
                .GetManifestResourceStream("Sentinel.AuxLocalization." + language + ".json");
            if (stream is null) continue;

            result[language] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                ?? new Dictionary<string, string>();
        }

        return result;
    }
}
