using System.Globalization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Comparison of dotted driver versions ("100.10.2.8") on their numeric components instead of their text,
/// so "100.10.2.8" and "100.10.2.08" are the same version.
/// </summary>
/// <remarks>
/// Only versions that really put numbers in the same places give a verdict. A version has two to six
/// components and each component has at most nine digits; anything outside that (a single number, a run of
/// digits wider than any component, a non-digit) is not a version and compares as nothing.
/// </remarks>
public static class DottedVersion
{
    /// <summary>
    /// The most components a version may have; a text with more is not compared.
    /// </summary>
    private const int MaximumComponents = 6;

    /// <summary>
    /// Parses one version into its numeric components, or reports that it is not one.
    /// </summary>
    public static bool TryParse(string? text, out int[] components)
    {
        // The empty array is assigned first, so callers never see a partial parse after a false
        // return.
        components = [];
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var parts = text.Trim().Split('.');
        // A single number such as "7" is rejected, as is anything with more than six
        // dots-separated parts.
        if (parts.Length is < 2 or > MaximumComponents)
            return false;
        var parsed = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Nine digits at most means 999999999 fits in an int, so int.Parse cannot overflow. An
            // empty part, as in "1..2" or "1.", is rejected here.
            if (parts[i].Length is > 9 or 0 || !parts[i].All(char.IsAsciiDigit))
                return false;
            parsed[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
        }
        components = parsed;
        return true;
    }

    /// <summary>
    /// Whether two versions are worth comparing at all: both are real versions, have the same number of
    /// components, and their first components match.
    /// </summary>
    public static bool AreComparable(string? first, string? second)
    {
        // Because the first components must match, "100.1" and "101.0" give no verdict at all
        // rather than a comparison.
        return TryParse(first, out var a)
            && TryParse(second, out var b)
            && a.Length == b.Length
            && a[0] == b[0];
    }

    /// <summary>
    /// Compares the two component by component. Returns <see langword="false"/> when they are not
    /// comparable (see <see cref="AreComparable"/>), for instance "2.2.17" against "2.2.17.0".
    /// </summary>
    public static bool TryCompare(string? installed, string? available, out int result)
    {
        result = 0;
        if (!AreComparable(installed, available))
            return false;
        // The return values are ignored because AreComparable has just proven that both texts
        // parse.
        TryParse(installed, out var a);
        TryParse(available, out var b);
        for (var i = 0; i < a.Length; i++)
        {
            // Leading zeros are gone after parsing, so "2.08" and "2.8" reach this point as equal
            // components.
            if (a[i] != b[i])
            {
                result = a[i].CompareTo(b[i]);
                return true;
            }
        }
        // Every component matched, so the result stays 0, meaning the same version.
        return true;
    }

    /// <summary>Whether <paramref name="available"/> is a strictly later build than <paramref name="installed"/>.</summary>
    public static bool IsNewer(string? installed, string? available) =>
        TryCompare(installed, available, out var result) && result < 0;

    /// <summary>Whether <paramref name="installed"/> is this build or later. False when they cannot be compared.</summary>
    public static bool IsCurrent(string? installed, string? available) =>
        TryCompare(installed, available, out var result) && result >= 0;

    /// <summary>
    /// Whether <paramref name="installed"/> is the build <paramref name="available"/> or later,
    /// treating a missing trailing component as zero, so "2.2.17" and "2.2.17.0" count as the same build.
    /// False when either is not a version.
    /// </summary>
    public static bool IsCurrentPadded(string? installed, string? available)
    {
        // Unlike TryCompare, this accepts different lengths and different first components. For
        // example, "3.0" against "2.9.9" is current.
        if (!TryParse(installed, out var a) || !TryParse(available, out var b))
            return false;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x > y;
        }
        return true;
    }
}
