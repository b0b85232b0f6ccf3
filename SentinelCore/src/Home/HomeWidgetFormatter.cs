/*
 * Static helpers that turn home widget values into display strings. Missing or non-finite inputs
 * become "N/A" and sizes use French unit labels. A helper also picks which drive the dashboard
 * treats as primary.
 */
using System.Globalization;
using Sentinel.Core.Models;

namespace Sentinel.Core.Home;

/// <summary>
/// Helpers de présentation pour les widgets Accueil: conversions valeur vers chaîne simples pour le dashboard.
/// </summary>
public static class HomeWidgetFormatter
{
    /// <summary>
    /// Used only by the clock formatters. The other methods format numbers through interpolation,
    /// which follows the current culture's decimal separator.
    /// </summary>
    static readonly CultureInfo FrenchCulture = CultureInfo.GetCultureInfo("fr-FR");

    public static string FormatTemperature(double? value) =>
        value is { } v && double.IsFinite(v) ? $"{v:0} °C" : "N/A";

    public static string FormatPercent(double? value) =>
        value is { } v && double.IsFinite(v) ? $"{v:0}%" : "N/A";

    /// <summary>
    /// The negated comparison also catches NaN, so a zero, negative or NaN total gives "N/A".
    /// </summary>
    public static string FormatMemory(double usedGb, double totalGb) =>
        !(totalGb > 0) ? "N/A" : $"{usedGb:0.0} / {totalGb:0.0} Go";

    public static string FormatDriveFree(double freeGb) =>
        $"{freeGb:0} Go libres";

    /// <summary>
    /// Thresholds use powers of 1024. For example, 1,610,612,736 bytes is 1.5 × 1024³ and gives
    /// "1.50 Go", while 2048 bytes gives "2 Ko". Zero and negative counts give "0 o".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
            return "0 o";
        const double gb = 1024.0 * 1024 * 1024;
        const double mb = 1024.0 * 1024;
        const double kb = 1024.0;
        var value = (double)bytes;
        if (value >= gb)
            return $"{value / gb:0.00} Go";
        if (value >= mb)
            return $"{value / mb:0.0} Mo";
        if (value >= kb)
            return $"{value / kb:0} Ko";
        return $"{value:0} o";
    }

    /// <summary>
    /// Disque principal = lettre système (C:) sinon le premier de la collection.
    /// </summary>
    public static DriveSnapshot? SelectPrimaryDrive(IReadOnlyList<DriveSnapshot> drives)
    {
        // Any drive whose name begins with C qualifies, whatever follows. An empty list returns
        // null.
        return drives.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
            ?? drives.FirstOrDefault();
    }

    public static string FormatClockTime(DateTime now) =>
        now.ToString("HH:mm:ss", FrenchCulture);

    public static string FormatClockDate(DateTime now)
    {
        var text = now.ToString("dddd d MMMM yyyy", FrenchCulture);
        // In fr-FR the weekday name is lowercase, so only its first letter is capitalized here.
        // The length check guards the slice.
        return text.Length == 0 ? text : char.ToUpper(text[0], FrenchCulture) + text[1..];
    }
}
