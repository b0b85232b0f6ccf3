/*
 * Reads a saved hardware profile JSON file and maps fan channel identifiers to fan roles for
 * recognised motherboards. Resolve loads the file, reads the fingerprint and motherboard identity
 * through case-insensitive property paths, then normalizes manufacturer and model and matches them
 * against a fixed board table. A missing or unreadable file, or malformed JSON, gives null
 * identity and an empty role map instead of an exception.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Diagnostics;

namespace Sentinel.Core.GameMode;

internal static class FanAutomaticRoleResolver
{
    public static Resolution Resolve(string? hardwareProfilePath)
    {
        var roles = new Dictionary<string, FanChannelKind>(StringComparer.Ordinal);
        try
        {
            // File.Exists returns false for a null or empty path, so a null argument also ends
            // here with an empty result.
            if (!File.Exists(hardwareProfilePath))
            {
                return new Resolution(null, null, null, roles);
            }

            using var document = JsonDocument.Parse(File.ReadAllText(hardwareProfilePath));
            var root = document.RootElement;
            var fingerprint = ReadStringPath(root, "Fingerprint", "CriticalSha256");
            var manufacturer = ReadStringPath(root, "Identity", "Motherboard", "Manufacturer");
            var model = ReadStringPath(root, "Identity", "Motherboard", "Model");
            // Identity is returned even when no board matches; in that case only the role map is
            // empty.
            var resolved = ResolveKnownBoard(manufacturer, model);
            return new Resolution(fingerprint, manufacturer, model, resolved);
        }
        catch
        {
            return new Resolution(null, null, null, roles);
        }
    }

    private static IReadOnlyDictionary<string, FanChannelKind> ResolveKnownBoard(
        string? manufacturer,
        string? model)
    {
        var normalizedManufacturer = Normalize(manufacturer);
        var normalizedModel = Normalize(model);
        // Substring checks on normalized text let model strings with extra suffixes or other
        // separators still match.
        if (normalizedManufacturer.Contains("GIGABYTE", StringComparison.Ordinal)
            && normalizedModel.Contains("X570S AORUS ELITE", StringComparison.Ordinal))
        {
            return new Dictionary<string, FanChannelKind>(StringComparer.Ordinal)
            {
                ["/lpc/it8689e/0/channel-0"] = FanChannelKind.Cpu,
                ["/lpc/it8689e/0/channel-1"] = FanChannelKind.Case,
                ["/lpc/it8689e/0/channel-2"] = FanChannelKind.Case,
                ["/lpc/it8689e/0/channel-3"] = FanChannelKind.Case,
                ["/lpc/it8689e/0/channel-4"] = FanChannelKind.Case,
                ["/lpc/it8689e/0/channel-5"] = FanChannelKind.Pump
            };
        }

        return new Dictionary<string, FanChannelKind>(StringComparer.Ordinal);
    }

    private static string? ReadStringPath(JsonElement root, params string[] path)
    {
        var cursor = root;
        foreach (var part in path)
        {
            if (!TryGetPropertyIgnoreCase(cursor, part, out cursor))
            {
                return null;
            }
        }

        // A missing segment or a non-string final value, such as a number, yields null.
        return cursor.ValueKind == JsonValueKind.String ? cursor.GetString() : null;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // If the JSON repeats a name, the first property matching it ignoring case wins.
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Trims, uppercases and collapses each run of whitespace, '-', '_', '/' or '\\' into one
    /// space, so " ab-c__d/e " becomes "AB C D E"; a trailing separator after trimming leaves one
    /// trailing space.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var result = new StringBuilder(value.Length);
        var lastWasSpace = false;
        foreach (var character in value.Trim().ToUpperInvariant())
        {
            if (char.IsWhiteSpace(character) || character is '-' or '_' or '/' or '\\')
            {
                if (!lastWasSpace)
                {
                    result.Append(' ');
                }

                lastWasSpace = true;
                continue;
            }

            result.Append(character);
            lastWasSpace = false;
        }

        return result.ToString();
    }

    internal sealed record Resolution(
        string? HardwareFingerprint,
        string? MotherboardManufacturer,
        string? MotherboardModel,
        IReadOnlyDictionary<string, FanChannelKind> Roles);
}
