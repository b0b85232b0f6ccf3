using System.Text;
using System.Text.Json;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabAutoCalibrationLoadResult(
    PerformanceLabAutoCalibrationStoreStatus Status,
    IReadOnlyList<PerformanceLabAutoCalibrationState> Calibrations,
    string? Warning);

public sealed record PerformanceLabAutoCalibrationSaveResult(
    bool Success,
    string? Error);

/// <summary>
/// Stockage durable et atomique des calibrations automatiques.
/// Le fichier contient des états machine-spécifiques et relève uniquement de ProgramData.
/// </summary>
public sealed class PerformanceLabAutoCalibrationStore
{
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly object _sync = new();

    /// <summary>
    /// With no path given, the store lives under the machine-wide application data folder shared by
    /// all users.
    /// </summary>
    public PerformanceLabAutoCalibrationStore(string? path = null)
    {
        StorePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo",
            "Sentinel",
            "PerformanceLab",
            "auto-calibration.json");
    }

    public string StorePath { get; }

    public PerformanceLabAutoCalibrationLoadResult Load()
    {
        // The lock serialises loads and saves through this instance only; other instances or
        // processes using the same file are not coordinated.
        lock (_sync)
        {
            if (!File.Exists(StorePath))
            {
                return new PerformanceLabAutoCalibrationLoadResult(
                    PerformanceLabAutoCalibrationStoreStatus.Missing,
                    Array.Empty<PerformanceLabAutoCalibrationState>(),
                    null);
            }
            try
            {
                var json = File.ReadAllText(StorePath, Encoding.UTF8);
                var document = JsonSerializer.Deserialize<PerformanceLabAutoCalibrationDocument>(json, JsonOptions);
                if (document is null) return Invalid("Le fichier de calibration automatique est vide.");
                // Any version other than the current one is reported as invalid rather than read,
                // including older versions.
                if (document.SchemaVersion != CurrentSchemaVersion)
                    return Invalid($"Schema de calibration automatique non supporte : {document.SchemaVersion}.");
                // A document without a calibration array loads as an empty valid list.
                var calibrations = document.Calibrations ?? Array.Empty<PerformanceLabAutoCalibrationState>();
                var error = Validate(calibrations);
                return error is null
                    ? new(PerformanceLabAutoCalibrationStoreStatus.Valid, calibrations, null)
                    : Invalid(error);
            }
            catch (Exception ex)
            {
                // Every read or parse failure becomes an Invalid result instead of an exception,
                // so callers only need to check the status.
                return Invalid("Calibration automatique illisible : " + ex.GetBaseException().Message);
            }
        }
    }

    public PerformanceLabAutoCalibrationSaveResult Save(IReadOnlyCollection<PerformanceLabAutoCalibrationState> calibrations)
    {
        ArgumentNullException.ThrowIfNull(calibrations);
        lock (_sync)
        {
            // Validation runs before any disk access, so rejected input never touches the existing
            // file.
            var error = Validate(calibrations);
            if (error is not null) return new(false, error);

            string? temp = null;
            try
            {
                var directory = Path.GetDirectoryName(StorePath)
                    ?? throw new InvalidOperationException("Dossier de calibration automatique invalide.");
                Directory.CreateDirectory(directory);
                temp = Path.Combine(directory, $".auto-calibration-{Guid.NewGuid():N}.tmp");
                var document = new PerformanceLabAutoCalibrationDocument(
                    CurrentSchemaVersion,
                    DateTime.UtcNow,
                    calibrations.ToArray());
                var json = JsonSerializer.Serialize(document, JsonOptions);
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(temp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // Re-reading the temporary file checks what actually reached disk before it
                // replaces the live file; a null document or wrong schema version aborts the swap.
                var validation = JsonSerializer.Deserialize<PerformanceLabAutoCalibrationDocument>(
                    File.ReadAllText(temp, Encoding.UTF8),
                    JsonOptions);
                if (validation is null || validation.SchemaVersion != CurrentSchemaVersion)
                    throw new InvalidDataException("Validation du fichier temporaire de calibration automatique impossible.");
                // The temporary file sits in the same directory as the target, so the overwrite
                // replaces the store in one step and readers see either the old file or the new
                // one.
                File.Move(temp, StorePath, overwrite: true);
                // Clearing the path after the move keeps the cleanup in finally from deleting
                // anything once the temporary file has become the store.
                temp = null;
                return new(true, null);
            }
            catch (Exception ex)
            {
                return new(false, ex.GetBaseException().Message);
            }
            finally
            {
                if (temp is not null && File.Exists(temp))
                {
                    // Cleanup failures are swallowed so they cannot hide the original save result
                    // or error.
                    try { File.Delete(temp); } catch { }
                }
            }
        }
    }

    private static string? Validate(IReadOnlyCollection<PerformanceLabAutoCalibrationState> calibrations)
    {
        // A null entry would make the Id grouping below throw, so nulls are rejected before any
        // member is read.
        if (calibrations.Any(calibration => calibration is null))
            return "Une calibration automatique nulle est interdite.";
        // Ids are compared case-insensitively, so "A" and "a" count as duplicates; a single blank
        // or whitespace Id also fails here, even when it is unique.
        if (calibrations.GroupBy(calibration => calibration.Id, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
            return "Les identifiants de calibration automatique doivent etre uniques.";
        foreach (var calibration in calibrations)
        {
            if (string.IsNullOrWhiteSpace(calibration.ProfileId)
                || string.IsNullOrWhiteSpace(calibration.CreatedForHardwareFingerprint)
                || string.IsNullOrWhiteSpace(calibration.CreatedForCapabilityFingerprint)
                || string.IsNullOrWhiteSpace(calibration.BaselineSessionId)
                || calibration.Plan.Count == 0
                || calibration.MinimumObservationDuration <= TimeSpan.Zero
                || calibration.FinalValidationMinimumObservationDuration <= TimeSpan.Zero
                || calibration.StepQuantums < 1)
            {
                return "Calibration automatique invalide : '" + calibration.Id + "'.";
            }
            // A Running entry must name its active session and any other status must not, so a
            // session id is present exactly when the status is Running.
            if (calibration.Status == PerformanceLabAutoCalibrationStatus.Running
                && string.IsNullOrWhiteSpace(calibration.CurrentSessionId))
            {
                return "Calibration automatique Running sans session active : '" + calibration.Id + "'.";
            }
            if (calibration.Status != PerformanceLabAutoCalibrationStatus.Running
                && !string.IsNullOrWhiteSpace(calibration.CurrentSessionId))
            {
                return "Calibration automatique terminale avec session encore active : '" + calibration.Id + "'.";
            }
        }
        return null;
    }

    private static PerformanceLabAutoCalibrationLoadResult Invalid(string warning)
        => new(
            PerformanceLabAutoCalibrationStoreStatus.Invalid,
            Array.Empty<PerformanceLabAutoCalibrationState>(),
            warning);

    private sealed record PerformanceLabAutoCalibrationDocument(
        int SchemaVersion,
        DateTime UpdatedAtUtc,
        PerformanceLabAutoCalibrationState[] Calibrations);
}
