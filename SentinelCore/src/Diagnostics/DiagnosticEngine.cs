/*
 * Builds one diagnostic report from a system snapshot plus optional storage, process, startup and
 * alert inputs. Run first has each Evaluate*Coverage method record which components were examined
 * and which gave unusable data, with storage and startup read errors also turned into findings.
 * Active alerts are then copied into findings, and their non-blank recommended actions are
 * gathered without duplicates. Each unavailable component becomes an Information finding, the
 * overall status follows from the highest severity, and memory-speed advice comes separately from
 * an optional injected callback.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Hardware.Memory;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Diagnostics;

public sealed class DiagnosticEngine
{
    /// <summary>
    /// Optional source of advice; when it is absent, returns null or throws, the result carries no
    /// advice.
    /// </summary>
    private readonly Func<MemorySpeedAdvice?>? _memorySpeedAdvice;
    public DiagnosticEngine(Func<MemorySpeedAdvice?>? memorySpeedAdvice = null)
    {
        _memorySpeedAdvice = memorySpeedAdvice;
    }

    public DiagnosticResult Run(
        SystemSnapshot system,
        IEnumerable<SentinelAlert>? activeAlerts = null,
        StorageReadResult? storage = null,
        IReadOnlyCollection<ProcessSnapshot>? processes = null,
        StartupScanResult? startup = null)
    {
        ArgumentNullException.ThrowIfNull(system);

        // All sets compare case-insensitively, so names or recommendations that differ only in
        // letter case are merged.
        var checked_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var findings = new List<DiagnosticFinding>();
        var recommendations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // System coverage always runs, but the other three return at once on a null input, so an
        // omitted input is listed as neither checked nor unavailable.
        EvaluateSystemCoverage(system, checked_, unavailable);
        EvaluateStorageCoverage(storage, checked_, unavailable, findings);
        EvaluateProcessCoverage(processes, checked_, unavailable);
        EvaluateStartupCoverage(startup, checked_, unavailable, findings);

        AddAlertFindings(activeAlerts, findings, recommendations);
        // Every unavailable component is reported at Information severity, so on its own it can
        // only move the status from Excellent to Good.
        foreach (var component in unavailable)
        {
            findings.Add(new DiagnosticFinding(
                AlertSeverity.Information,
                "DataUnavailable",
                component,
                null,
                null,
                null,
                $"Donnée indisponible : {component}",
                "Consulter le détail de collecte correspondant."));
        }

        // For example, a single Warning alert gives Attention, while findings that come only from
        // unavailable data give Good.
        var status = GetStatus(findings, unavailable.Count > 0);
        return new DiagnosticResult(
            system.Timestamp,
            status,
            findings
                .OrderByDescending(static finding => finding.Severity)
                .ThenBy(static finding => finding.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static finding => finding.Source, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            recommendations.ToArray(),
            checked_.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToArray(),
            unavailable.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToArray(),
            BuildAdvice());
    }

    private DiagnosticAdvice[] BuildAdvice()
    {
        try
        {
            // The callback is called only when one was supplied.
            var mismatch = _memorySpeedAdvice?.Invoke();
            return mismatch is null ? Array.Empty<DiagnosticAdvice>()
                : [new DiagnosticAdvice("MemoryBelowRatedSpeed", mismatch.ConfiguredMhz, mismatch.RatedMhz, "MHz")];
        }
        catch (Exception)
        {
            // Any exception from the callback is swallowed so that the rest of the report is still
            // returned.
            return Array.Empty<DiagnosticAdvice>();
        }
    }

    private static void EvaluateSystemCoverage(
        SystemSnapshot system,
        ISet<string> checkedComponents,
        ISet<string> unavailableComponents)
    {
        // These five are always listed as checked, even when their readings below turn out to be
        // unusable.
        checkedComponents.Add("CPU");
        checkedComponents.Add("GPU");
        checkedComponents.Add("RAM");
        checkedComponents.Add("Disques logiques");
        checkedComponents.Add("Réseau");

        if (IsUnavailableName(system.CpuName)) unavailableComponents.Add("Identification CPU");
        if (!IsFinitePercent(system.CpuLoadPercent)) unavailableComponents.Add("Charge CPU");
        if (!IsFiniteTemperature(system.CpuTemperatureC)) unavailableComponents.Add("Température CPU");

        if (IsUnavailableName(system.GpuName)) unavailableComponents.Add("Identification GPU");
        if (!IsFinitePercent(system.GpuLoadPercent)) unavailableComponents.Add("Charge GPU");
        if (!IsFiniteTemperature(system.GpuTemperatureC)) unavailableComponents.Add("Température GPU");

        // A memory load of exactly 0 counts as invalid, but 100 is accepted, so a reading of 0%
        // marks system memory unavailable.
        var invalidMemory = !double.IsFinite(system.TotalMemoryGb)
            || system.TotalMemoryGb <= 0
            || !double.IsFinite(system.MemoryLoadPercent)
            || system.MemoryLoadPercent is <= 0 or > 100;
        if (invalidMemory) unavailableComponents.Add("Mémoire système");
        // With no drives, "Disques logiques" appears in both the checked list and the unavailable
        // list.
        if (system.Drives.Count == 0) unavailableComponents.Add("Disques logiques");
    }

    private static void EvaluateStorageCoverage(
        StorageReadResult? storage,
        ISet<string> checkedComponents,
        ISet<string> unavailableComponents,
        ICollection<DiagnosticFinding> findings)
    {
        if (storage is null) return;

        checkedComponents.Add("Stockage physique et SMART");
        if (!storage.IsAvailable) unavailableComponents.Add("Stockage physique");
        // Any non-blank error text marks SMART unavailable even when IsAvailable is true, and that
        // text becomes the finding's message.
        if (string.IsNullOrWhiteSpace(storage.Error)) return;

        unavailableComponents.Add("SMART stockage");
        findings.Add(new DiagnosticFinding(
            AlertSeverity.Information,
            "StorageReadError",
            "Stockage",
            null,
            null,
            null,
            storage.Error,
            "Consulter le détail du provider de stockage."));
    }

    private static void EvaluateProcessCoverage(
        IReadOnlyCollection<ProcessSnapshot>? processes,
        ISet<string> checkedComponents,
        ISet<string> unavailableComponents)
    {
        if (processes is null) return;

        checkedComponents.Add("Processus");
        // An empty list is reported only as unavailable data, which Run later turns into an
        // Information finding.
        if (processes.Count == 0) unavailableComponents.Add("Liste des processus");
    }

    private static void EvaluateStartupCoverage(
        StartupScanResult? startup,
        ISet<string> checkedComponents,
        ISet<string> unavailableComponents,
        ICollection<DiagnosticFinding> findings)
    {
        if (startup is null) return;
        checkedComponents.Add("Démarrage Windows");
        // Any error marks startup as partly read, and each error gets its own finding whose source
        // is its location.
        if (startup.Errors.Count == 0) return;

        unavailableComponents.Add("Démarrage Windows (partiel)");
        foreach (var error in startup.Errors)
        {
            findings.Add(new DiagnosticFinding(
                AlertSeverity.Information,
                "StartupReadError",
                error.Location,
                null,
                null,
                null,
                error.Error,
                "Contrôler les autorisations de lecture de cet emplacement."));
        }
    }

    private static void AddAlertFindings(
        IEnumerable<SentinelAlert>? activeAlerts,
        ICollection<DiagnosticFinding> findings,
        ISet<string> recommendations)
    {
        // A null alert sequence is treated as empty.
        foreach (var alert in activeAlerts ?? [])
        {
            findings.Add(new DiagnosticFinding(
                alert.Severity,
                alert.Type.ToString(),
                alert.Source,
                alert.Value,
                alert.Threshold,
                alert.Unit,
                alert.Message,
                alert.RecommendedAction));
            // A blank recommended action is still copied into the finding, but it is left out of
            // the recommendation set.
            if (!string.IsNullOrWhiteSpace(alert.RecommendedAction)) recommendations.Add(alert.RecommendedAction);
        }
    }

    private static DiagnosticStatus GetStatus(
        IEnumerable<DiagnosticFinding> findings,
        bool hasUnavailableComponents)
    {
        // DefaultIfEmpty makes the maximum Information when there are no findings, so the status
        // then depends only on whether data was unavailable.
        var maxSeverity = findings.Select(static finding => finding.Severity).DefaultIfEmpty(AlertSeverity.Information).Max();
        if (maxSeverity == AlertSeverity.Critical) return DiagnosticStatus.Critical;
        if (maxSeverity is AlertSeverity.Attention or AlertSeverity.Warning) return DiagnosticStatus.Attention;
        return hasUnavailableComponents ? DiagnosticStatus.Good : DiagnosticStatus.Excellent;
    }

    /// <summary>
    /// Accepts 0 to 100 inclusive; a null or non-finite value counts as unavailable.
    /// </summary>
    private static bool IsFinitePercent(double? value) => value is { } number
        && double.IsFinite(number) && number is >= 0 and <= 100;

    /// <summary>
    /// Only readings from 5 to 125 °C are accepted, so a sensor that reports 0 is treated as
    /// unavailable.
    /// </summary>
    private static bool IsFiniteTemperature(double? value) => value is { } number
        && double.IsFinite(number) && number is >= 5 and <= 125;

    /// <summary>
    /// Matches the substring case-insensitively, so a name such as "GPU non détecté" counts as
    /// unavailable.
    /// </summary>
    private static bool IsUnavailableName(string? value)
        => string.IsNullOrWhiteSpace(value)
            || value.Contains("non détect", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Value, Threshold and Unit are null for findings built from coverage or read errors, and set only
/// for findings copied from alerts.
/// </summary>
public sealed record DiagnosticFinding(
    AlertSeverity Severity,
    string Type,
    string Source,
    double? Value,
    double? Threshold,
    string? Unit,
    string Message,
    string RecommendedAction);

/// <summary>
/// For memory advice, Value holds the configured speed and Reference holds the rated speed, both in
/// MHz.
/// </summary>
public sealed record DiagnosticAdvice(string Code, double? Value, double? Reference, string Unit);
