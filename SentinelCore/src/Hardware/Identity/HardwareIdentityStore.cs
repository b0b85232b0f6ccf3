/*
 * Keeps the hardware identity state as indented JSON in one file, by default under the
 * machine-wide application data folder. Load never throws: a missing file yields NeverScanned, and
 * an empty, unreadable or wrong-schema file yields Invalid with a warning. Save writes a temporary
 * file, re-reads it, then moves it over the target, returning errors rather than throwing.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Hardware.Checkup;

namespace Sentinel.Core.Hardware.Identity;

public sealed class HardwareIdentityStore
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The lock is per instance, so only calls through the same store object are serialized.
    /// </summary>
    private readonly object _sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = true
    };

    public HardwareIdentityStore(string? statePath = null)
    {
        StatePath = statePath ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel",
            "Hardware", "hardware-profile.json");
    }

    public string StatePath { get; }

    public HardwareIdentityLoadResult Load()
    {
        lock (_sync)
        {
            if (!File.Exists(StatePath))
                return new HardwareIdentityLoadResult(NeverScanned(), null);
            try
            {
                var json = File.ReadAllText(StatePath, Encoding.UTF8);
                var state = JsonSerializer.Deserialize<HardwareCheckupPersistedState>(json, JsonOptions);
                if (state is null)
                    return Invalid("Le fichier d'identité matérielle est vide.");
                // Any schema other than the current one, older or newer, is treated as Invalid
                // rather than migrated.
                if (state.SchemaVersion != CurrentSchemaVersion)
                    return Invalid($"Schéma matériel non supporté : {state.SchemaVersion}.");
                return new HardwareIdentityLoadResult(state, null);
            }
            catch (Exception ex)
            {
                return Invalid("État matériel illisible : " + ex.GetBaseException().Message);
            }
        }
    }

    public HardwareIdentitySaveResult Save(HardwareCheckupPersistedState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_sync)
        {
            string? temporaryPath = null;
            try
            {
                var directory = Path.GetDirectoryName(StatePath) ??
                    throw new InvalidOperationException("Dossier d'identité matérielle invalide.");
                Directory.CreateDirectory(directory);
                // The temporary file sits beside the target, and a new GUID on each save gives it
                // a distinct name.
                temporaryPath = Path.Combine(directory, $".hardware-profile-{Guid.NewGuid():N}.tmp");
                var json = JsonSerializer.Serialize(
                    state with { SchemaVersion = CurrentSchemaVersion }, JsonOptions);
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
                // Re-reading checks that the written JSON parses before it replaces the existing
                // file; if it fails, the old file stays in place.
                var validated = JsonSerializer.Deserialize<HardwareCheckupPersistedState>(
                    File.ReadAllText(temporaryPath, Encoding.UTF8), JsonOptions);
                if (validated is null)
                    throw new InvalidDataException("Validation JSON impossible.");
                File.Move(temporaryPath, StatePath, true);
                // Clearing the path stops the finally block from deleting what is now the live
                // state file.
                temporaryPath = null;
                return new HardwareIdentitySaveResult(true, null);
            }
            catch (Exception ex)
            {
                return new HardwareIdentitySaveResult(false, ex.GetBaseException().Message);
            }
            finally
            {
                if (temporaryPath is not null && File.Exists(temporaryPath))
                {
                    // Cleanup errors are swallowed, so the caller sees the original failure
                    // message.
                    try { File.Delete(temporaryPath); } catch { }
                }
            }
        }
    }

    public static HardwareCheckupPersistedState NeverScanned() => new(
        CurrentSchemaVersion, HardwareIdentityService.ScannerVersion,
        HardwareCheckupState.NeverScanned, null, null, null, null, null, null);

    private static HardwareIdentityLoadResult Invalid(string warning) =>
        new(NeverScanned() with { State = HardwareCheckupState.Invalid }, warning);
}
