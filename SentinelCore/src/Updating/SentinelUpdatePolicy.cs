/*
 * Decides whether a manifest offers a newer version than the installed one, using a small
 * semantic-version parser and comparer. Evaluate parses both strings, reports which one failed to
 * parse, and otherwise offers an update only when the manifest version sorts strictly above the
 * current one. Parsing strips build metadata, splits off a pre-release tag and requires exactly
 * three numeric core parts. Comparison goes through major, minor and patch, then pre-release
 * precedence.
 */
namespace Sentinel.Core.Updating;

/// <summary>
/// The decision echoes the raw version strings as supplied, even when one of them failed to parse.
/// </summary>
public sealed record SentinelUpdateDecision(
    SentinelUpdateDecisionKind Kind,
    string CurrentVersion,
    string AvailableVersion)
{
    public bool IsUpdateAvailable =>
        Kind == SentinelUpdateDecisionKind.UpdateAvailable;
}

public static class SentinelUpdatePolicy
{
    public static SentinelUpdateDecision Evaluate(
        string currentVersion,
        SentinelUpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (!SentinelSemanticVersion.TryParse(currentVersion, out var curr))
        {
            return new SentinelUpdateDecision(
                SentinelUpdateDecisionKind.InvalidCurrentVersion,
                currentVersion,
                manifest.Version);
        }

        if (!SentinelSemanticVersion.TryParse(manifest.Version, out var incoming))
        {
            return new SentinelUpdateDecision(
                SentinelUpdateDecisionKind.InvalidManifestVersion,
                currentVersion,
                manifest.Version);
        }

        // Equal or lower manifest versions count as up to date, so no downgrade is offered. For
        // example, current 1.2.0 against manifest 1.2.0-beta gives UpToDate, since a pre-release
        // sorts below its release.
        if (incoming.CompareTo(curr) <= 0)
        {
            return new SentinelUpdateDecision(
                SentinelUpdateDecisionKind.UpToDate,
                currentVersion,
                manifest.Version);
        }

        return new SentinelUpdateDecision(
            SentinelUpdateDecisionKind.UpdateAvailable,
            currentVersion,
            manifest.Version);
    }
}

internal readonly record struct SentinelSemanticVersion(
    int Major,
    int Minor,
    int Patch,
    string? PreRelease) : IComparable<SentinelSemanticVersion>
{
    public static bool TryParse(
        string? value,
        out SentinelSemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var raw = value.Trim();
        // Build metadata after "+" is dropped first and never takes part in comparison:
        // "1.4.0-rc.1+abc" becomes "1.4.0-rc.1".
        var buildIndex = raw.IndexOf('+');
        if (buildIndex >= 0) raw = raw[..buildIndex];

        string? preRelease = null;
        // The first hyphen ends the core version. Any later hyphens stay inside the pre-release
        // tag, which must not be blank.
        var preIndex = raw.IndexOf('-');
        if (preIndex >= 0)
        {
            preRelease = raw[(preIndex + 1)..];
            raw = raw[..preIndex];
            if (string.IsNullOrWhiteSpace(preRelease)) return false;
        }

        var parts = raw.Split('.');
        if (parts.Length != 3 ||
            !TryReadNumber(parts[0], out var major) ||
            !TryReadNumber(parts[1], out var minor) ||
            !TryReadNumber(parts[2], out var patch))
        {
            return false;
        }

        if (preRelease is not null)
        {
            // Each pre-release identifier must be non-empty and contain only letters, digits or
            // hyphens, so "rc..1" fails.
            var identifiers = preRelease.Split('.');
            if (identifiers.Length == 0 || identifiers.Any(identifier =>
                    string.IsNullOrWhiteSpace(identifier) ||
                    identifier.Any(character =>
                        !char.IsLetterOrDigit(character) && character != '-')))
            {
                return false;
            }
        }

        version = new SentinelSemanticVersion(
            major,
            minor,
            patch,
            preRelease);
        return true;
    }

    public int CompareTo(SentinelSemanticVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison != 0) return comparison;
        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0) return comparison;
        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0) return comparison;

        // A release sorts above any pre-release with the same core, so 1.0.0 is greater than
        // 1.0.0-rc.1.
        if (PreRelease is null && other.PreRelease is null) return 0;
        if (PreRelease is null) return 1;
        if (other.PreRelease is null) return -1;

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        var identifierCount = Math.Min(left.Length, right.Length);
        for (var i = 0; i < identifierCount; i++)
        {
            comparison = CompareIdentifier(left[i], right[i]);
            if (comparison != 0) return comparison;
        }

        // When every shared identifier is equal, the longer list sorts higher: "alpha" is below
        // "alpha.1".
        return left.Length.CompareTo(right.Length);
    }

    /// <summary>
    /// Numeric identifiers compare by value, so 2 is below 10, and they sort below alphanumeric
    /// ones. Two alphanumeric identifiers compare ordinally, so "Beta" sorts below "alpha".
    /// </summary>
    private static int CompareIdentifier(string left, string right)
    {
        // NumberStyles.None accepts digits only, with no sign or whitespace, so an identifier like
        // "-1" counts as alphanumeric.
        var leftNumeric = int.TryParse(
            left,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var leftNumber);
        var rightNumeric = int.TryParse(
            right,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var rightNumber);

        if (leftNumeric && rightNumeric) return leftNumber.CompareTo(rightNumber);
        if (leftNumeric) return -1;
        if (rightNumeric) return 1;

        return string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// Rejects blanks, leading zeros such as "01", signs, whitespace and values beyond int range; a
    /// lone "0" is accepted.
    /// </summary>
    private static bool TryReadNumber(string text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text) ||
            (text.Length > 1 && text[0] == '0') ||
            !int.TryParse(
                text,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
        {
            return false;
        }

        return value >= 0;
    }
}
