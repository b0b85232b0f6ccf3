/*
 * Builds the home screen status banner from the active alerts and an optional system snapshot. The
 * title is always a greeting. The rest comes either from the most important alert (its message, a
 * tone and where a click should lead) or, when no alert is active, from a short temperature
 * summary.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Models;

namespace Sentinel.Core.Home;

/// <param name="ClickTarget">Null si aucune alerte.</param>
public sealed record HomeStatusDisplay(
    string Title,
    string Subtitle,
    HomeStatusTone Tone,
    int OtherAlertCount,
    HomeNavigationTarget? ClickTarget);

public static class HomeStatusEvaluator
{
    /// <summary>
    /// Résume l'état de la machine pour Accueil: salutation + alerte la plus importante du moment. S'il n'y a pas d'alerte, un résumé lisible de la machine prend sa place.
    /// </summary>
    public static HomeStatusDisplay Evaluate(string? displayName, IReadOnlyList<SentinelAlert> activeAlerts, SystemSnapshot? system)
    {
        ArgumentNullException.ThrowIfNull(activeAlerts);

        // A null or empty name gives just "Bonjour". Otherwise a space is inserted, so a name N
        // gives "Bonjour N".
        var nameFragment = string.IsNullOrEmpty(displayName) ? string.Empty : $" {displayName}";
        var greeting = $"Bonjour{nameFragment}";

        // Orders by the enum's underlying value, highest severity first. Among alerts of equal
        // severity, the one observed earliest comes first and is shown.
        var ordered = activeAlerts
            .OrderByDescending(alert => alert.Severity)
            .ThenBy(alert => alert.FirstObserved)
            .ToArray();
        var mostImportant = ordered.Length > 0 ? ordered[0] : null;
        // Three alerts give 2 and one alert gives 0. Max keeps the count from going negative on an
        // empty list.
        var otherCount = Math.Max(0, ordered.Length - 1);

        if (mostImportant is null)
            return new HomeStatusDisplay(greeting, BuildAllGoodSummary(system), HomeStatusTone.Excellent, 0, null);

        // Any severity other than Important or Critical, including values added later, maps to
        // Watch.
        var tone = mostImportant.Severity switch
        {
            AlertSeverity.Important => HomeStatusTone.Attention,
            AlertSeverity.Critical => HomeStatusTone.Problem,
            _ => HomeStatusTone.Watch,
        };

        return new HomeStatusDisplay(
            greeting,
            mostImportant.Message,
            tone,
            otherCount,
            AlertNavigationMapper.Resolve(mostImportant));
    }

    /// <summary>
    /// Only finite temperatures are added, so a null snapshot or a NaN reading leaves "Tout est
    /// prêt" alone. A CPU reading of 54.6 gives "Tout est prêt · CPU 55 °C", since the format
    /// rounds to whole degrees.
    /// </summary>
    static string BuildAllGoodSummary(SystemSnapshot? system)
    {
        var parts = new List<string> { "Tout est prêt" };

        var cpu = system?.CpuTemperatureC;
        if (cpu is { } cpuValue && double.IsFinite(cpuValue))
            parts.Add($"CPU {cpuValue:0} °C");

        var gpu = system?.GpuTemperatureC;
        if (gpu is { } gpuValue && double.IsFinite(gpuValue))
            parts.Add($"GPU {gpuValue:0} °C");

        return string.Join(" · ", parts);
    }
}
