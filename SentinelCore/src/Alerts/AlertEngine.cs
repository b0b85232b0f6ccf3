/*
 * Turns each monitoring snapshot into the current list of alerts. Evaluate gathers candidates from
 * system sensors, storage devices and processes, each keyed by a stable string. It then rebuilds
 * the active set: a key that is still present keeps its id, first-observed time and
 * acknowledgement, and a key that is no longer reported disappears. Most severities come from an
 * adaptive profile resolved from each snapshot, while disk free space and process CPU use the
 * fixed thresholds. Every read and write of the active set happens under one lock, and callers get
 * sorted array copies instead of the live dictionary.
 */
namespace Sentinel.Core.Alerts;

/// <summary>
/// Calcule les alertes actives à partir des snapshots, en conservant les dates de première détection.
/// </summary>
public sealed class AlertEngine
{
    /// <summary>
    /// These base thresholds are used directly for disk free space and process CPU. They are also
    /// passed to the adaptive resolver for the other checks.
    /// </summary>
    private readonly AlertThresholds _thresholds;
    /// <summary>
    /// Guards _active so that Evaluate, GetActiveAlerts and Acknowledge never see a half-rebuilt
    /// set.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Active alerts are keyed by candidate key, such as "memory-load" or "smart:0", with
    /// case-sensitive comparison. Disk keys are uppercased before insertion, so differently cased
    /// drive names share one entry.
    /// </summary>
    private readonly Dictionary<string, SentinelAlert> _active = new(StringComparer.Ordinal);

    public AlertEngine(AlertThresholds thresholds)
    {
        _thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
    }

    /// <summary>
    /// Remplace l'ensemble des alertes actives par les conditions mesurées dans le snapshot fourni.
    /// Les collections facultatives permettent d'aligner alertes stockage et processus avec les autres widgets.
    /// </summary>
    public IReadOnlyList<SentinelAlert> Evaluate(
        Models.SystemSnapshot system,
        IEnumerable<Storage.StorageSnapshot>? storageDevices = null,
        IEnumerable<Processes.ProcessSnapshot>? processes = null)
    {
        ArgumentNullException.ThrowIfNull(system);

        lock (_sync)
        {
            // The snapshot's own timestamp is used for both first and last observation. Alert
            // times therefore match the measurement rather than the moment Evaluate ran.
            var now = system.Timestamp;
            var candidates = new Dictionary<string, AlertCandidate>(StringComparer.Ordinal);
            // The profile is resolved again on every call, so the temperature, memory-load and
            // process-memory limits can differ between evaluations.
            var dynamicProfile = AdaptiveAlertProfileResolver.Resolve(system, _thresholds);
            AddSystemCandidates(system, dynamicProfile, candidates);
            AddStorageCandidates(system, storageDevices, candidates);
            // Each source uses its own key prefix. Within one source, a repeated key overwrites
            // the earlier candidate, because candidates are stored through the indexer.
            AddProcessCandidates(system, processes, dynamicProfile, candidates);

            var nextActive = new Dictionary<string, SentinelAlert>(StringComparer.Ordinal);
            foreach (var (key, candidate) in candidates)
            {
                // previous is null when the key is new. In that case the alert gets a fresh id and
                // FirstObserved is set to now.
                _active.TryGetValue(key, out var previous);
                // An acknowledgement survives only while the new severity compares less than or
                // equal to the previous one. A rise in severity brings the alert back
                // unacknowledged.
                var acknowledged = previous is not null
                    && previous.IsAcknowledged
                    && candidate.Severity <= previous.Severity;

                nextActive[key] = new SentinelAlert(
                    previous?.Id ?? CreateId(key),
                    previous?.FirstObserved ?? now,
                    now,
                    candidate.Type,
                    candidate.Severity,
                    candidate.Source,
                    candidate.Value,
                    candidate.Threshold,
                    candidate.Unit,
                    candidate.Message,
                    candidate.RecommendedAction,
                    acknowledged);
            }

            // Replacing the contents wholesale drops every alert whose condition was not reported
            // this time, acknowledged ones included. If the condition returns later, it gets the
            // same id, since ids derive from the key, but a new FirstObserved.
            _active.Clear();
            foreach (var (key, alert) in nextActive)
            {
                _active.Add(key, alert);
            }

            return SnapshotActive();
        }
    }

    /// <summary>
    /// Returns a sorted copy of the current set without re-evaluating anything.
    /// </summary>
    public IReadOnlyList<SentinelAlert> GetActiveAlerts()
    {
        lock (_sync)
        {
            return SnapshotActive();
        }
    }

    /// <summary>
    /// Returns false for blank ids and for ids that are not currently active. The flag is carried
    /// into the next Evaluate only under the severity rule applied there.
    /// </summary>
    public bool Acknowledge(string alertId)
    {
        if (string.IsNullOrWhiteSpace(alertId)) return false;

        lock (_sync)
        {
            // This is a linear scan, because the dictionary is keyed by candidate key rather than
            // by id. When nothing matches, FirstOrDefault yields a default pair whose Key is null,
            // which the next check catches.
            var match = _active.FirstOrDefault(pair => pair.Value.Id.Equals(alertId, StringComparison.Ordinal));
            if (string.IsNullOrEmpty(match.Key)) return false;

            // The record is replaced by a copy that carries the flag, so arrays already returned
            // to callers still hold the old record.
            _active[match.Key] = match.Value with { IsAcknowledged = true };
            return true;
        }
    }

    private void AddSystemCandidates(
        Models.SystemSnapshot system,
        AdaptiveAlertProfile profile,
        IDictionary<string, AlertCandidate> candidates)
    {
        // Temperatures are passed through as reported. A null reading is skipped inside
        // AddUpperCandidate.
        AddUpperCandidate(
            candidates,
            key: "cpu-temperature",
            type: AlertType.CpuTemperature,
            source: system.CpuName,
            value: system.CpuTemperatureC,
            thresholds: profile.Cpu.TemperatureCelsius,
            unit: "°C",
            message: "Température CPU élevée",
            recommendedAction: "Vérifier le refroidissement CPU et la circulation d'air.");

        AddUpperCandidate(
            candidates,
            key: "gpu-temperature",
            type: AlertType.GpuTemperature,
            source: system.GpuName,
            value: system.GpuTemperatureC,
            thresholds: profile.Gpu.TemperatureCelsius,
            unit: "°C",
            message: "Température GPU élevée",
            recommendedAction: "Vérifier la ventilation du boîtier et du GPU.");

        // Memory load counts only when it is finite and in (0, 100]. For example, 0 or 130 becomes
        // null and produces no memory alert.
        double? memoryLoadPercent =
            system.MemoryLoadPercent > 0
            && system.MemoryLoadPercent <= 100
            && double.IsFinite(system.MemoryLoadPercent)
                ? system.MemoryLoadPercent
                : null;

        AddUpperCandidate(
            candidates,
            key: "memory-load",
            type: AlertType.MemoryUsage,
            source: "Mémoire système",
            value: memoryLoadPercent,
            thresholds: profile.Memory.SystemLoadPercent,
            unit: "%",
            message: "Utilisation mémoire élevée",
            recommendedAction: "Identifier les applications les plus gourmandes en mémoire.");
    }

    private void AddStorageCandidates(
        Models.SystemSnapshot system,
        IEnumerable<Storage.StorageSnapshot>? storageDevices,
        IDictionary<string, AlertCandidate> candidates)
    {
        // Tracks volume paths already checked, compared case-insensitively. A path reported by a
        // storage device is not checked again from system.Drives, and duplicates across devices
        // keep only the first.
        var evaluatedDisks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in storageDevices ?? Array.Empty<Storage.StorageSnapshot>())
        {
            var source = device.Model ?? $"PhysicalDrive{device.PhysicalDriveNumber}";

            // Only Caution and Bad raise a SMART alert: Bad becomes Critical and Caution becomes
            // Important. Any other status adds nothing.
            if (device.HealthStatus is Storage.StorageHealthStatus.Caution or Storage.StorageHealthStatus.Bad)
            {
                var severity = device.HealthStatus == Storage.StorageHealthStatus.Bad
                    ? AlertSeverity.Critical
                    : AlertSeverity.Important;
                // There is one SMART key per physical drive number, so two devices sharing a
                // number keep only the later one.
                var key = $"smart:{device.PhysicalDriveNumber}";
                candidates[key] = new AlertCandidate(
                    AlertType.SmartHealth,
                    severity,
                    source,
                    Value: null,
                    Threshold: null,
                    Unit: null,
                    Message: $"État SMART {device.HealthStatus} pour {source}",
                    RecommendedAction: "Sauvegarder les données et contrôler le disque.");
            }

            foreach (var volume in device.Volumes)
            {
                if (!evaluatedDisks.Add(volume.RootPath)) continue;
                AddDiskCandidate(candidates, volume.RootPath, volume.UsedPercent);
            }
        }

        // Drives from the system snapshot cover only volumes that no storage device reported.
        foreach (var drive in system.Drives)
        {
            if (!evaluatedDisks.Add(drive.Name)) continue;
            AddDiskCandidate(candidates, drive.Name, drive.UsedPercent);
        }
    }

    private void AddDiskCandidate(
        IDictionary<string, AlertCandidate> candidates,
        string source,
        double? usedPercent)
    {
        // Missing, non-finite or out-of-range usage is ignored rather than clamped.
        if (usedPercent is null
            || !double.IsFinite(usedPercent.Value)
            || usedPercent.Value < 0
            || usedPercent.Value > 100)
        {
            return;
        }

        // Usage is converted to free space before evaluation. For example, 93.5 used gives 6.5,
        // and that free figure is stored as the alert value.
        var freePercent = 100 - usedPercent.Value;
        var evaluation = _thresholds.DiskFreePercent.Evaluate(freePercent);
        if (evaluation is null) return;

        // The key is uppercased to agree with the case-insensitive path check above.
        candidates[$"disk-free:{source.ToUpperInvariant()}"] = new AlertCandidate(
            AlertType.DiskFreeSpace,
            evaluation.Value.Severity,
            source,
            freePercent,
            evaluation.Value.Threshold,
            "% libre",
            $"Espace libre faible sur {source}",
            "Libérer de l'espace ou déplacer des données.");
    }

    private void AddProcessCandidates(
        Models.SystemSnapshot system,
        IEnumerable<Processes.ProcessSnapshot>? processes,
        AdaptiveAlertProfile profile,
        IDictionary<string, AlertCandidate> candidates)
    {
        // Computed once per call from the system memory load and the profile's load thresholds. It
        // is null when the load is invalid or below every threshold, and in that case no process
        // memory alert can be raised.
        var memoryPressure =
            system.MemoryLoadPercent > 0
            && system.MemoryLoadPercent <= 100
            && double.IsFinite(system.MemoryLoadPercent)
                ? profile.Memory.SystemLoadPercent.Evaluate(system.MemoryLoadPercent)
                : null;

        foreach (var process in processes ?? Array.Empty<Processes.ProcessSnapshot>())
        {
            // Adding the start time's ticks stops a reused PID from inheriting the previous
            // process's id, acknowledgement and first-observed time. Without a start time, the
            // bare PID is used.
            var identity = process.StartTime is null
                ? process.ProcessId.ToString()
                : $"{process.ProcessId}:{process.StartTime.Value.Ticks}";
            var source = $"{process.Name} (PID {process.ProcessId})";

            AddUpperCandidate(
                candidates,
                key: $"process-cpu:{identity}",
                type: AlertType.ProcessCpuUsage,
                source,
                value: process.CpuPercent,
                thresholds: _thresholds.ProcessCpuPercent,
                unit: "%",
                message: "Processus fortement consommateur de CPU",
                recommendedAction: "Contrôler l'activité du processus avant toute action.");

            if (memoryPressure is not null)
            {
                AddContextualProcessMemoryCandidate(
                    candidates,
                    key: $"process-memory:{identity}",
                    source,
                    value: process.WorkingSetBytes is { } bytes ? bytes : null,
                    thresholds: profile.Memory.ProcessWorkingSetBytes,
                    memoryPressureSeverity: memoryPressure.Value.Severity);
            }
        }
    }

    /// <summary>
    /// Raises a process memory alert whose severity is limited by the current system memory
    /// pressure.
    /// </summary>
    private static void AddContextualProcessMemoryCandidate(
        IDictionary<string, AlertCandidate> candidates,
        string key,
        string source,
        double? value,
        UpperAlertThresholds thresholds,
        AlertSeverity memoryPressureSeverity)
    {
        if (value is null) return;

        var evaluation = thresholds.Evaluate(value.Value);
        if (evaluation is null) return;

        // Keeps whichever severity has the smaller underlying enum value, so the process's own
        // level is capped by the system pressure level.
        var severity = (AlertSeverity)Math.Min(
            (int)evaluation.Value.Severity,
            (int)memoryPressureSeverity);

        candidates[key] = new AlertCandidate(
            AlertType.ProcessMemoryUsage,
            severity,
            source,
            value,
            evaluation.Value.Threshold,
            "octets",
            "Processus fortement consommateur de mémoire sous pression RAM",
            "Contrôler les principaux consommateurs avant toute action.");
    }

    /// <summary>
    /// A null value, or one under every threshold, adds nothing. Otherwise the crossed level and
    /// its threshold are stored, overwriting any candidate with the same key.
    /// </summary>
    private static void AddUpperCandidate(
        IDictionary<string, AlertCandidate> candidates,
        string key,
        AlertType type,
        string source,
        double? value,
        UpperAlertThresholds thresholds,
        string unit,
        string message,
        string recommendedAction)
    {
        if (value is null) return;
        var evaluation = thresholds.Evaluate(value.Value);
        if (evaluation is null) return;

        candidates[key] = new AlertCandidate(
            type,
            evaluation.Value.Severity,
            source,
            value,
            evaluation.Value.Threshold,
            unit,
            message,
            recommendedAction);
    }

    /// <summary>
    /// Sorts by severity descending, then by earliest FirstObserved, then by source ignoring case.
    /// The array is detached from the dictionary, so later evaluations leave it unchanged.
    /// </summary>
    private IReadOnlyList<SentinelAlert> SnapshotActive()
    {
        return _active.Values
            .OrderByDescending(alert => alert.Severity)
            .ThenBy(alert => alert.FirstObserved)
            .ThenBy(alert => alert.Source, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Produces a lowercase hex SHA-256 of the UTF-8 key, 64 characters long. The same key always
    /// yields the same id.
    /// </summary>
    private static string CreateId(string key)
    {
        var value = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key)));
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Holds the result of one check before Evaluate attaches its id, timestamps and
    /// acknowledgement.
    /// </summary>
    private sealed record AlertCandidate(
        AlertType Type,
        AlertSeverity Severity,
        string Source,
        double? Value,
        double? Threshold,
        string? Unit,
        string Message,
        string RecommendedAction);
}
