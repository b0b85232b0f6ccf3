using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabGpuProgressionResult(
    bool Success,
    PerformanceLabGpuProgressionStatus Status,
    string ProgressionId,
    double? ValidatedValue,
    double? AttemptedValue,
    double? MinimumSoftwareValue,
    double? MaximumSoftwareValue,
    double? Quantum,
    string Reason,
    string? Error = null);

public sealed record PerformanceLabGpuProgressionLoadResult(
    PerformanceLabGpuProgressionStoreStatus Status,
    IReadOnlyList<PerformanceLabGpuProgressionState> Progressions,
    string? Warning);

public sealed record PerformanceLabGpuProgressionSaveResult(bool Success, string? Error);

/// <summary>
/// Persists GPU progression runs as one JSON document and reports Missing, Valid or Invalid instead
/// of throwing.
/// </summary>
public sealed class PerformanceLabGpuProgressionStore
{
    public const int CurrentSchemaVersion = 1;

    private readonly object _sync = new();

    public PerformanceLabGpuProgressionStore(string? path = null)
    {
        // Without a path, the record lives under the machine-wide application data folder shared
        // by all users.
        StorePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "PerformanceLab", "gpu-progression.json");
    }

    public string StorePath { get; }

    public PerformanceLabGpuProgressionLoadResult Load()
    {
        // Load and Save share one lock so a read never sees a half-finished save from this
        // instance.
        lock (_sync)
        {
            // A missing file is a normal first-run state and is reported separately from a broken
            // one.
            if (!File.Exists(StorePath))
            {
                return new PerformanceLabGpuProgressionLoadResult(PerformanceLabGpuProgressionStoreStatus.Missing, [], null);
            }

            try
            {
                var document = JsonSerializer.Deserialize<PerformanceLabGpuProgressionDocument>(
                    File.ReadAllText(StorePath, Encoding.UTF8),
                    JsonOptions);
                if (document is null)
                {
                    return Invalid("Le fichier de progression GPU est vide.");
                }
                // Only the exact current schema version is accepted; older and newer files are
                // both reported as Invalid.
                if (document.SchemaVersion != CurrentSchemaVersion)
                {
                    return Invalid($"Schema de progression GPU non supporte : {document.SchemaVersion}.");
                }

                // A document without a Progressions array loads as an empty, valid list.
                var progressions = document.Progressions ?? [];
                var validation = Validate(progressions);
                return validation is null
                    ? new PerformanceLabGpuProgressionLoadResult(PerformanceLabGpuProgressionStoreStatus.Valid, progressions, null)
                    : Invalid(validation);
            }
            catch (Exception error)
            {
                return Invalid("Progression GPU illisible : " + error.GetBaseException().Message);
            }
        }
    }

    public PerformanceLabGpuProgressionSaveResult Save(IReadOnlyCollection<PerformanceLabGpuProgressionState> progressions)
    {
        ArgumentNullException.ThrowIfNull(progressions);
        lock (_sync)
        {
            // Saving runs the same validation as loading, so the store never writes a record that
            // Load would later report as Invalid.
            var validation = Validate(progressions);
            if (validation is not null)
            {
                return new PerformanceLabGpuProgressionSaveResult(false, validation);
            }

            string? temporaryPath = null;
            try
            {
                var directory = Path.GetDirectoryName(StorePath)
                    ?? throw new InvalidOperationException("Dossier de progression GPU invalide.");
                Directory.CreateDirectory(directory);
                // The temporary file sits in the target directory so the final move stays on the
                // same volume; the random name keeps separate saves from colliding.
                temporaryPath = Path.Combine(directory, ".gpu-progression-" + Guid.NewGuid().ToString("N") + ".tmp");
                var document = new PerformanceLabGpuProgressionDocument(
                    CurrentSchemaVersion,
                    DateTime.UtcNow,
                    [.. progressions]);
                var json = JsonSerializer.Serialize(document, JsonOptions);
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));

                // Re-reading the temporary file confirms that what reached disk parses back with
                // the current schema before it is allowed to overwrite the existing record.
                var roundTrip = JsonSerializer.Deserialize<PerformanceLabGpuProgressionDocument>(
                    File.ReadAllText(temporaryPath, Encoding.UTF8),
                    JsonOptions);
                if (roundTrip is null || roundTrip.SchemaVersion != CurrentSchemaVersion)
                {
                    throw new InvalidDataException("Validation du fichier temporaire de progression GPU impossible.");
                }

                // Only a fully written and re-read temporary file replaces the store, so an
                // interrupted or failed save leaves the previous file intact rather than a
                // truncated one.
                File.Move(temporaryPath, StorePath, overwrite: true);
                // Clearing the path stops the finally block from deleting the file that now is the
                // store.
                temporaryPath = null;
                return new PerformanceLabGpuProgressionSaveResult(true, null);
            }
            catch (Exception error)
            {
                return new PerformanceLabGpuProgressionSaveResult(false, error.GetBaseException().Message);
            }
            finally
            {
                if (temporaryPath is not null && File.Exists(temporaryPath))
                {
                    try { File.Delete(temporaryPath); }
                    catch { /* Temporary cleanup must not mask the primary result. */ }
                }
            }
        }
    }

    private static string? Validate(IReadOnlyCollection<PerformanceLabGpuProgressionState> progressions)
    {
        // Null entries are rejected first because every later check reads members of each entry.
        if (progressions.Any(progression => progression is null))
        {
            return "Une progression GPU nulle est interdite.";
        }
        // Ids are compared ignoring case, so "Run1" and "run1" count as duplicates; a blank id
        // also fails here, under the same uniqueness message.
        if (progressions.GroupBy(progression => progression.Id, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
        {
            return "Les identifiants de progression GPU doivent etre uniques.";
        }
        foreach (var progression in progressions)
        {
            if (string.IsNullOrWhiteSpace(progression.ProfileId)
                || string.IsNullOrWhiteSpace(progression.CreatedForHardwareFingerprint)
                || string.IsNullOrWhiteSpace(progression.CreatedForCapabilityFingerprint)
                || string.IsNullOrWhiteSpace(progression.ProviderName)
                || string.IsNullOrWhiteSpace(progression.DeviceId)
                || string.IsNullOrWhiteSpace(progression.BaselineSessionId)
                || !double.IsFinite(progression.Quantum) || progression.Quantum <= 0
                || !double.IsFinite(progression.MinimumSoftwareValue)
                || !double.IsFinite(progression.MaximumSoftwareValue)
                || progression.MinimumSoftwareValue > progression.MaximumSoftwareValue
                || !double.IsFinite(progression.ValidatedValue)
                || progression.MinimumObservationDuration <= TimeSpan.Zero)
            {
                return "Progression GPU invalide : '" + progression.Id + "'.";
            }
            // A Running progression must name its active session, and any other status must have
            // none; both directions are checked so a stale session never survives a terminal
            // status.
            if (progression.Status == PerformanceLabGpuProgressionStatus.Running
                && string.IsNullOrWhiteSpace(progression.CurrentSessionId))
            {
                return "Progression GPU Running sans session active : '" + progression.Id + "'.";
            }
            if (progression.Status is not PerformanceLabGpuProgressionStatus.Running && !string.IsNullOrWhiteSpace(progression.CurrentSessionId))
            {
                return "Progression GPU terminale avec session encore active : '" + progression.Id + "'.";
            }
            // StoppedOnFailure must record the value that failed, otherwise the failure point is
            // lost.
            if (progression.Status == PerformanceLabGpuProgressionStatus.StoppedOnFailure
                && !progression.FailedValue.HasValue)
            {
                return "Progression GPU StoppedOnFailure sans FailedValue : '" + progression.Id + "'.";
            }
        }
        return null;
    }

    private static PerformanceLabGpuProgressionLoadResult Invalid(string warning) =>
        new(PerformanceLabGpuProgressionStoreStatus.Invalid, [], warning);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private sealed record PerformanceLabGpuProgressionDocument(
        int SchemaVersion,
        DateTime UpdatedAtUtc,
        PerformanceLabGpuProgressionState[] Progressions);
}
