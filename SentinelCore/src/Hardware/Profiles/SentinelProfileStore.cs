/*
 * Reads and writes the list of performance profiles as one JSON document, by default under the
 * machine-wide application data folder. Load and Save share one lock and the same Validate rules,
 * so a file whose profiles Save would refuse comes back from Load as Invalid with an empty list.
 * Save writes to a temporary file beside the target, reads it back to check the schema version,
 * then moves it over the store. Read, parse and file-system errors are returned as result values
 * rather than thrown.
 */
using Sentinel.Core.Hardware.Models;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Hardware.Profiles;

/// <summary>Store JSON local des profils.</summary>
public sealed class SentinelProfileStore
{
    /// <summary>
    /// Required both for the document's SchemaVersion and for every profile's ProfileSchemaVersion;
    /// any other value makes Load return Invalid.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Property names are matched without regard to case when reading, and saved files are
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Serializes Load and Save on this instance only; other instances or processes using the same
    /// path are not covered by it.
    /// </summary>
    private readonly object _sync = new();

    public SentinelProfileStore(string? path = null)
    {
        // A null path falls back to a fixed file under the common application data folder.
        StorePath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Profiles", "performance-profiles.json");
    }

    public string StorePath { get; }

    public SentinelProfileLoadResult Load()
    {
        lock (_sync)
        {
            // A missing file is reported as Missing rather than Invalid, with no warning and an
            // empty list.
            if (!File.Exists(StorePath))
                return new(SentinelProfileStoreStatus.Missing, Array.Empty<SentinelPerformanceProfile>(), null);
            try
            {
                var document = JsonSerializer.Deserialize<ProfileDocument>(File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions);
                // Deserialize yields null when the JSON text is the literal null, which is
                // reported as an empty file.
                if (document == null) return Invalid("Le fichier de profils est vide.");
                if (document.SchemaVersion != CurrentSchemaVersion)
                    return Invalid($"Schéma de profils non supporté : {document.SchemaVersion}.");
                // A document without a Profiles array counts as holding no profiles, so it loads
                // as Valid with an empty list.
                var profiles = document.Profiles ?? Array.Empty<SentinelPerformanceProfile>();
                var validationError = Validate(profiles);
                return validationError == null
                    ? new(SentinelProfileStoreStatus.Valid, profiles, null)
                    : Invalid(validationError);
            }
            catch (Exception error)
            {
                // Malformed JSON and I/O failures land here; only the innermost exception message
                // is kept.
                return Invalid("Profils illisibles : " + error.GetBaseException().Message);
            }
        }
    }

    public SentinelProfileSaveResult Save(IReadOnlyCollection<SentinelPerformanceProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        lock (_sync)
        {
            var validationError = Validate(profiles);
            if (validationError != null) return new(false, validationError);
            string? temporaryPath = null;
            try
            {
                var directory = Path.GetDirectoryName(StorePath)
                    ?? throw new InvalidOperationException("Dossier de profils invalide.");
                Directory.CreateDirectory(directory);
                // The temporary file sits in the same directory, so the final move stays on one
                // volume, and the GUID keeps concurrent writers from sharing a name.
                temporaryPath = Path.Combine(directory, $".performance-profiles-{Guid.NewGuid():N}.tmp");
                var document = new ProfileDocument(CurrentSchemaVersion, DateTime.UtcNow, profiles.ToArray());
                var json = JsonSerializer.Serialize(document, JsonOptions);
                // Written without a byte order mark.
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                // Reading the temporary file back confirms the written JSON parses and carries the
                // current schema version before it replaces the store.
                var verification = JsonSerializer.Deserialize<ProfileDocument>(File.ReadAllText(temporaryPath, Encoding.UTF8), JsonOptions);
                if (verification == null || verification.SchemaVersion != CurrentSchemaVersion)
                    throw new InvalidDataException("Validation du fichier temporaire impossible.");
                // Overwrites any existing store file.
                File.Move(temporaryPath, StorePath, true);
                // Clearing the path after the move keeps the finally block from deleting what is
                // now the store.
                temporaryPath = null;
                return new(true, null);
            }
            catch (Exception error)
            {
                return new(false, error.GetBaseException().Message);
            }
            finally
            {
                if (temporaryPath != null && File.Exists(temporaryPath))
                {
                    // Delete failures are ignored so cleanup cannot replace the result already
                    // chosen.
                    try { File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when every profile passes; an empty
    /// collection passes.
    /// </summary>
    private static string? Validate(IReadOnlyCollection<SentinelPerformanceProfile> profiles)
    {
        // Checked first because the grouping below reads profile.Id and would fail on a null
        // entry.
        if (profiles.Any(profile => profile == null))
            return "Un profil nul est interdit.";
        // Ids are compared ignoring case, so 'Gaming' and 'gaming' count as duplicates; null or
        // blank ids are rejected too.
        if (profiles.GroupBy(profile => profile.Id, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
            return "Les identifiants de profils doivent être uniques et non vides.";
        foreach (var profile in profiles)
        {
            if (string.IsNullOrWhiteSpace(profile.Name)
                || string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint)
                || string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint)
                || profile.ProfileSchemaVersion != CurrentSchemaVersion)
                return $"Profil invalide : '{profile.Id}'.";
            // A validated profile must carry validated tuning with at least one set value and only
            // finite numbers.
            var validated = profile.Status == SentinelProfileStatus.Validated
                && profile.TuningDefinition.Status == SentinelTuningStatus.Validated
                && profile.TuningDefinition.ValidatedTuning != null
                && HasValidatedValue(profile.TuningDefinition.ValidatedTuning!)
                && HasOnlyFiniteNumbers(profile.TuningDefinition.ValidatedTuning!);
            // The only other accepted state is a profile not marked Validated whose tuning is
            // NotValidated and absent; a Validated profile with NotValidated tuning matches
            // neither branch and is rejected.
            var plannedOnly = profile.Status != SentinelProfileStatus.Validated
                && profile.TuningDefinition.Status == SentinelTuningStatus.NotValidated
                && profile.TuningDefinition.ValidatedTuning == null;
            if (!validated && !plannedOnly)
                return $"État de tuning incohérent : '{profile.Id}'.";
        }
        return null;
    }

    /// <summary>
    /// True when any CPU, GPU or power field is set or a fan strategy id is non-blank; a tuning
    /// whose only value is a GPU core clock offset of 50 passes.
    /// </summary>
    private static bool HasValidatedValue(SentinelValidatedTuning tuning) => tuning.Cpu?.FrequencyOffsetMhz != null
        || tuning.Cpu?.VoltageOffsetMillivolts is not null
        || tuning.Cpu?.PackagePowerTrackingWatts is not null
        || tuning.Cpu?.ThermalDesignCurrentAmps is not null
        || tuning.Cpu?.ElectricalDesignCurrentAmps is not null
        || tuning.Gpu?.CoreClockOffsetMhz is not null
        || tuning.Gpu?.MemoryClockOffsetMhz is not null
        || tuning.Gpu?.VoltageOffsetMillivolts is not null
        || tuning.Power?.PowerLimitPercent is not null
        || !string.IsNullOrWhiteSpace(tuning.Fans?.ValidatedStrategyId);

    private static bool HasOnlyFiniteNumbers(SentinelValidatedTuning tuning)
    {
        return IsFinite(tuning.Cpu?.FrequencyOffsetMhz)
            && IsFinite(tuning.Cpu?.VoltageOffsetMillivolts)
            && IsFinite(tuning.Cpu?.PackagePowerTrackingWatts)
            && IsFinite(tuning.Cpu?.ThermalDesignCurrentAmps)
            && IsFinite(tuning.Cpu?.ElectricalDesignCurrentAmps)
            && IsFinite(tuning.Gpu?.CoreClockOffsetMhz)
            && IsFinite(tuning.Gpu?.MemoryClockOffsetMhz)
            && IsFinite(tuning.Gpu?.VoltageOffsetMillivolts)
            && IsFinite(tuning.Power?.PowerLimitPercent);
    }

    /// <summary>
    /// Absent values count as finite; NaN and both infinities fail.
    /// </summary>
    private static bool IsFinite(double? value) => value == null || double.IsFinite(value.Value);

    private static SentinelProfileLoadResult Invalid(string warning)
        => new(SentinelProfileStoreStatus.Invalid, Array.Empty<SentinelPerformanceProfile>(), warning);

    /// <summary>
    /// On-disk shape; UpdatedAtUtc is stamped on each save but Load never checks it.
    /// </summary>
    private sealed record ProfileDocument(int SchemaVersion, DateTime UpdatedAtUtc, SentinelPerformanceProfile[]? Profiles);
}
