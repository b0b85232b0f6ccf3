using System.Text.Json;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Compact view of the engine's persisted profile file, for the tile's
/// profile line and count button.
/// </summary>
public sealed record RgbProfileSummary(string ActiveName, int Count)
{
    private const string Separators = " :-_/.,|·";

    /// <summary>
    /// Uppercase tile label for the profile name. Long names are cut at the
    /// last word/colon/... separator (or the limit) with a trailing ellipsis
    /// instead of being clipped mid-word: "PEAK HOURS: CUSTOM COLORS MODE"
    /// with the default 14 yields "PEAK HOURS…". A limit below four leaves
    /// the name unabbreviated.
    /// </summary>
    public string TileName(int maxLength = 14)
    {
        string normalized = ActiveName.Trim().ToUpperInvariant();
        // A limit below four leaves too little room for a word plus ellipsis, so the name is
        // returned whole.
        if (maxLength < 4 || normalized.Length <= maxLength)
            return normalized;

        string head = normalized[..maxLength];
        int cut = head.LastIndexOfAny(Separators.ToCharArray());
        // A separator at index 4 or later is used as the cut; an earlier one would leave a stub,
        // so the name is cut at maxLength-1 to leave room for the ellipsis.
        string kept = cut >= 4
            ? head[..cut]
            : normalized[..(maxLength - 1)];
        // Trailing separators are dropped so the label never ends as "PEAK HOURS:…".
        kept = kept.TrimEnd(Separators.ToCharArray());
        // maxLength-1 can land inside a surrogate pair on emoji names.
        if (kept.Length > 0 && char.IsHighSurrogate(kept[^1]))
            kept = kept[..^1];
        return kept + '…';
    }
}

/// <summary>
/// Reads the engine's persisted profile file read-only and without locking
/// it, so repeated reads never interfere with the engine.
/// </summary>
public static class RgbProfileSummaryReader
{
    public static RgbProfileSummary? Summarize(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !TryGet(root, "profiles", out JsonElement profiles)
            || profiles.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        string? activeId = TryGet(root, "activeProfileId", out JsonElement active)
                           && active.ValueKind == JsonValueKind.String
            ? active.GetString()
            : null;

        string? firstName = null;
        string? activeName = null;
        int count = 0;

        foreach (JsonElement profile in profiles.EnumerateArray())
        {
            if (profile.ValueKind != JsonValueKind.Object)
                continue;

            // Only object entries count; other array items are skipped and never counted.
            count++;
            string name = TryGet(profile, "name", out JsonElement nameElement)
                          && nameElement.ValueKind == JsonValueKind.String
                ? nameElement.GetString() ?? string.Empty
                : string.Empty;

            // The first object profile is the fallback name when no id matches activeProfileId.
            firstName ??= name;
            // Ids compare case-insensitively; if several match, the last one wins.
            if (activeId is not null
                && TryGet(profile, "id", out JsonElement id)
                && id.ValueKind == JsonValueKind.String
                && string.Equals(id.GetString(), activeId, StringComparison.OrdinalIgnoreCase))
            {
                activeName = name;
            }
        }

        // An empty or all non-object array yields null rather than a zero-count summary.
        return count == 0 ? null : new RgbProfileSummary(activeName ?? firstName ?? string.Empty, count);
    }

    public static RgbProfileSummary? ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // Sharing ReadWrite and Delete lets the engine keep writing or replacing the file
            // while it is open here.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream);
            return Summarize(document.RootElement);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Treated as transient.
            return null;
        }
    }

    /// <summary>
    /// Property lookup is case-insensitive and returns the first match.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
