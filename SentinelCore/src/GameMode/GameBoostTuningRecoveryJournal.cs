using System.Text;
using System.Text.Json;

namespace Sentinel.Core.GameMode;

public sealed record GameBoostTuningRecoveryJournalEntry(
    int SchemaVersion,
    string TransactionId,
    DateTime CreatedAtUtc,
    string ProfileId,
    string CreatedForHardwareFingerprint,
    string CreatedForCapabilityFingerprint,
    string ProviderName,
    string DeviceId,
    string SnapshotCodecId,
    string SnapshotJson);

public sealed record GameBoostTuningRecoveryJournalLoadResult(
    GameBoostRecoveryJournalStatus Status,
    GameBoostTuningRecoveryJournalEntry? Entry,
    string? Warning);

public sealed record GameBoostTuningRecoveryJournalWriteResult(bool Success, string? Error);

public sealed record GameBoostTuningRecoveryJournalClearResult(bool Success, string? Error);

public sealed class GameBoostTuningRecoveryJournal
{
    public const int CurrentSchemaVersion = 1;

    private const long MaximumJournalBytes = 1024L * 1024L;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly object _sync = new();

    public GameBoostTuningRecoveryJournal(string? path = null)
    {
        JournalPath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo",
            "Sentinel",
            "GameMode",
            "gameboost-recovery.json");
    }

    public string JournalPath { get; }

    public GameBoostTuningRecoveryJournalLoadResult Load()
    {
        // Load, Save and Clear share one lock so a read never observes a replacement in progress
        // from this instance.
        lock (_sync)
        {
            if (!File.Exists(JournalPath))
                return new GameBoostTuningRecoveryJournalLoadResult(GameBoostRecoveryJournalStatus.Missing, null, null);

            try
            {
                var info = new FileInfo(JournalPath);
                // A zero-length file or one over 1 MiB (1024 * 1024 bytes) is reported as Invalid
                // without being read, which bounds the memory spent on a damaged file.
                if (info.Length <= 0 || info.Length > MaximumJournalBytes)
                    return Invalid("Journal GameBoost vide ou de taille invalide.");

                var json = File.ReadAllText(JournalPath, Encoding.UTF8);
                var document = JsonSerializer.Deserialize<GameBoostTuningRecoveryJournalDocument>(json, JsonOptions);
                if (document?.Entry is null)
                    return Invalid("Journal GameBoost vide.");
                // Both the wrapper and the entry must carry version 1; either mismatch is reported
                // as Invalid rather than Missing, so callers can tell a stale record from no
                // record.
                if (document.SchemaVersion != CurrentSchemaVersion || document.Entry.SchemaVersion != CurrentSchemaVersion)
                    return Invalid("Version de journal GameBoost non supportee.");

                var error = ValidateEntry(document.Entry);
                return error is null
                    ? new GameBoostTuningRecoveryJournalLoadResult(GameBoostRecoveryJournalStatus.Valid, document.Entry, null)
                    : Invalid(error);
            }
            catch (Exception exception)
            {
                // Any read or parse failure becomes an Invalid result instead of an exception, so
                // startup recovery can always inspect the outcome.
                return Invalid($"Journal GameBoost illisible : {exception.GetBaseException().Message}");
            }
        }
    }

    public GameBoostTuningRecoveryJournalWriteResult Save(GameBoostTuningRecoveryJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        lock (_sync)
        {
            // An incomplete entry is refused before any file is touched, so an existing valid
            // record is never replaced by one that Load would reject.
            var entryError = ValidateEntry(entry);
            if (entryError is not null)
                return new GameBoostTuningRecoveryJournalWriteResult(false, entryError);

            string? tempPath = null;
            try
            {
                var directory = Path.GetDirectoryName(JournalPath);
                if (directory is null)
                    throw new InvalidOperationException("Dossier du journal GameBoost invalide.");

                Directory.CreateDirectory(directory);
                // The temporary file sits in the same folder as the journal so the move replaces
                // the record in place; the random name keeps two writers from sharing a temporary
                // file.
                tempPath = Path.Combine(directory, $".gameboost-recovery-{Guid.NewGuid():N}.tmp");
                var document = new GameBoostTuningRecoveryJournalDocument(
                    CurrentSchemaVersion,
                    DateTime.UtcNow,
                    entry);
                var json = JsonSerializer.Serialize(document, JsonOptions);
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));

                // Reads the temporary file back from disk rather than trusting the in-memory
                // document, so a truncated or unreadable write fails here instead of surfacing
                // later at recovery time.
                var verified = JsonSerializer.Deserialize<GameBoostTuningRecoveryJournalDocument>(
                    File.ReadAllText(tempPath, Encoding.UTF8),
                    JsonOptions);
                if (verified?.SchemaVersion != CurrentSchemaVersion ||
                    verified.Entry is null ||
                    ValidateEntry(verified.Entry) is not null)
                {
                    throw new InvalidDataException("Verification du journal temporaire GameBoost impossible.");
                }

                // Replacing the record only after the temporary copy has been read back and
                // validated means a crash or failed write never leaves a half-written journal at
                // JournalPath; the previous record stays in place until this move.
                File.Move(tempPath, JournalPath, overwrite: true);
                // Cleared so the finally block does not delete the file that now is the journal.
                tempPath = null;
                return new GameBoostTuningRecoveryJournalWriteResult(true, null);
            }
            catch (Exception exception)
            {
                return new GameBoostTuningRecoveryJournalWriteResult(false, exception.GetBaseException().Message);
            }
            finally
            {
                // Runs on every failure path, including the verification failure, so rejected
                // temporary files do not accumulate in the journal folder.
                if (tempPath is not null && File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        // best effort cleanup
                    }
                }
            }
        }
    }

    public GameBoostTuningRecoveryJournalClearResult Clear()
    {
        lock (_sync)
        {
            try
            {
                // Clearing a journal that does not exist still counts as success.
                if (File.Exists(JournalPath))
                    File.Delete(JournalPath);
                return new GameBoostTuningRecoveryJournalClearResult(true, null);
            }
            catch (Exception exception)
            {
                return new GameBoostTuningRecoveryJournalClearResult(false, exception.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Returns null when the entry is usable; every text field must be non-blank and CreatedAtUtc
    /// must not be the default DateTime.
    /// </summary>
    private static string? ValidateEntry(GameBoostTuningRecoveryJournalEntry entry)
    {
        if (entry.SchemaVersion != CurrentSchemaVersion ||
            string.IsNullOrWhiteSpace(entry.TransactionId) ||
            string.IsNullOrWhiteSpace(entry.ProfileId) ||
            string.IsNullOrWhiteSpace(entry.CreatedForHardwareFingerprint) ||
            string.IsNullOrWhiteSpace(entry.CreatedForCapabilityFingerprint) ||
            string.IsNullOrWhiteSpace(entry.ProviderName) ||
            string.IsNullOrWhiteSpace(entry.DeviceId) ||
            string.IsNullOrWhiteSpace(entry.SnapshotCodecId) ||
            string.IsNullOrWhiteSpace(entry.SnapshotJson) ||
            entry.CreatedAtUtc == default)
        {
            return "Journal GameBoost incomplet ou invalide.";
        }

        return null;
    }

    private static GameBoostTuningRecoveryJournalLoadResult Invalid(string warning)
        => new(GameBoostRecoveryJournalStatus.Invalid, null, warning);

    private sealed record GameBoostTuningRecoveryJournalDocument(
        int SchemaVersion,
        DateTime UpdatedAtUtc,
        GameBoostTuningRecoveryJournalEntry Entry);
}
