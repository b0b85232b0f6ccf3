/*
 * Keeps a JSON file of startup entries that were disabled, so they can later be offered for
 * re-enabling or reconciled with the real startup state. Each public method takes the same lock,
 * loads the whole file into a HistoryStore, changes its list in memory and, when something
 * changed, writes it back through a temporary file and a move. An entry counts as open while
 * RestoredAtUtc is null: RecordDisabled opens one per id, MarkRestored and Reconcile close them,
 * and GetRestorable matches open entries against items that are currently disabled. I/O and parse
 * failures become a false result or an empty list; only null arguments throw.
 */
using System.Text.Json;

namespace Sentinel.Core.Startup;

/// <summary>
/// One disabled startup entry as stored in the file; RestoredAtUtc stays null while the entry is
/// still open.
/// </summary>
public sealed record StartupOptimizationHistoryEntry(
    string EntryId,
    string Name,
    string Command,
    string Location,
    StartupItemSource Source,
    StartupItemScope Scope,
    DateTime DisabledAtUtc,
    DateTime? RestoredAtUtc = null);

/// <summary>
/// Pairs an item from the current startup list with the time its newest open history entry was
/// disabled.
/// </summary>
public sealed record StartupOptimizationRestoreCandidate(
    StartupItem Item,
    DateTime DisabledAtUtc);

public sealed class StartupOptimizationHistoryService
{
    /// <summary>
    /// Applied only when RecordDisabled adds an entry, through TrimHistory; the other methods never
    /// shrink the list.
    /// </summary>
    private const int MaximumHistoryEntries = 250;
    /// <summary>
    /// Case-insensitive names let the file load even if its property casing differs from the record
    /// members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _historyPath;
    /// <summary>
    /// Serializes the load-modify-save cycle of every public method of this instance, so two calls
    /// cannot overwrite each other's changes to the file.
    /// </summary>
    private readonly object _sync = new();

    public StartupOptimizationHistoryService(string? dataDirectory = null)
    {
        // A null, empty or whitespace directory falls back to a fixed subfolder of the local
        // application data folder.
        var directory = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel")
            : dataDirectory;

        _historyPath = Path.Combine(directory, "startup-optimization-history.json");
    }

    public string HistoryPath => _historyPath;

    /// <summary>
    /// Adds an open entry for the item unless one with the same id is already open. In that case
    /// nothing is written, and the call still succeeds with a different message.
    /// </summary>
    public StartupOptimizationHistoryResult RecordDisabled(StartupItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (string.IsNullOrWhiteSpace(item.Id))
        {
            return new StartupOptimizationHistoryResult(false, "Identifiant de démarrage invalide.");
        }

        lock (_sync)
        {
            try
            {
                var store = LoadStoreUnlocked();

                // The id comparison is ordinal and therefore case-sensitive, so ids that differ
                // only in letter case are tracked separately.
                var alreadyTracked = store.Entries.Any(entry =>
                    entry.RestoredAtUtc is null &&
                    string.Equals(entry.EntryId, item.Id, StringComparison.Ordinal));

                if (!alreadyTracked)
                {
                    store.Entries.Add(new StartupOptimizationHistoryEntry(
                        item.Id,
                        item.Name,
                        item.Command,
                        item.Location,
                        item.Source,
                        item.Scope,
                        DateTime.UtcNow));

                    // Trimming happens before the save, so the file never holds more than
                    // MaximumHistoryEntries entries after an add.
                    TrimHistory(store);
                    SaveStoreUnlocked(store);
                }

                return new StartupOptimizationHistoryResult(
                    true,
                    alreadyTracked
                        ? item.Name + " était déjà suivi par Sentinel."
                        : item.Name + " ajouté à l’historique Sentinel.");
            }
            catch (Exception exception)
            {
                return new StartupOptimizationHistoryResult(
                    false,
                    "Impossible d’enregistrer l’historique : " + exception.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Closes every open entry for the id and gives them all the same restore time. When no entry
    /// is open, the call succeeds without touching the file.
    /// </summary>
    public StartupOptimizationHistoryResult MarkRestored(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return new StartupOptimizationHistoryResult(false, "Identifiant de démarrage invalide.");
        }

        lock (_sync)
        {
            try
            {
                var store = LoadStoreUnlocked();

                // The count only decides the early exit; the loop below still checks each entry
                // again.
                var openEntryCount = store.Entries.Count(entry =>
                    entry.RestoredAtUtc is null &&
                    string.Equals(entry.EntryId, entryId, StringComparison.Ordinal));

                if (openEntryCount == 0)
                {
                    return new StartupOptimizationHistoryResult(true, "Aucune optimisation Sentinel active pour cette entrée.");
                }

                var restoredAt = DateTime.UtcNow;
                for (var index = 0; index < store.Entries.Count; index++)
                {
                    var entry = store.Entries[index];
                    if (entry.RestoredAtUtc is null &&
                        string.Equals(entry.EntryId, entryId, StringComparison.Ordinal))
                    {
                        // Records are immutable, so the list slot is replaced with a copy that
                        // carries the restore time.
                        store.Entries[index] = entry with { RestoredAtUtc = restoredAt };
                    }
                }

                SaveStoreUnlocked(store);
                return new StartupOptimizationHistoryResult(true, "Historique Sentinel mis à jour.");
            }
            catch (Exception exception)
            {
                return new StartupOptimizationHistoryResult(
                    false,
                    "Impossible de mettre à jour l’historique : " + exception.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Groups open entries by id and keeps the newest DisabledAtUtc per id. For example, open
    /// entries for id A at 10:00 and 12:00 give a candidate dated 12:00. Only items whose IsEnabled
    /// is exactly false are matched, so a null state is skipped. Candidates come back newest first.
    /// Any failure gives an empty list.
    /// </summary>
    public IReadOnlyList<StartupOptimizationRestoreCandidate> GetRestorable(IEnumerable<StartupItem> currentItems)
    {
        ArgumentNullException.ThrowIfNull(currentItems);

        lock (_sync)
        {
            try
            {
                var store = LoadStoreUnlocked();
                var pendingById = store.Entries
                    .Where(entry => entry.RestoredAtUtc is null)
                    .GroupBy(entry => entry.EntryId, StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => group.OrderByDescending(entry => entry.DisabledAtUtc).First(),
                        StringComparer.Ordinal);

                return currentItems
                    .Where(item => item.IsEnabled == false && pendingById.ContainsKey(item.Id))
                    .Select(item => new StartupOptimizationRestoreCandidate(
                        item,
                        pendingById[item.Id].DisabledAtUtc))
                    .OrderByDescending(candidate => candidate.DisabledAtUtc)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<StartupOptimizationRestoreCandidate>();
            }
        }
    }

    /// <summary>
    /// Closes open entries whose item is now reported with IsEnabled true. Entries for items that
    /// are absent, disabled or of unknown state stay open. If ids repeat in currentItems, the first
    /// item wins. The file is written only when at least one entry changed.
    /// </summary>
    public StartupOptimizationHistoryResult Reconcile(IEnumerable<StartupItem> currentItems)
    {
        ArgumentNullException.ThrowIfNull(currentItems);

        lock (_sync)
        {
            try
            {
                var store = LoadStoreUnlocked();
                var currentById = currentItems
                    .GroupBy(item => item.Id, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

                var changed = false;
                var restoredAt = DateTime.UtcNow;

                for (var index = 0; index < store.Entries.Count; index++)
                {
                    var entry = store.Entries[index];
                    if (entry.RestoredAtUtc is not null ||
                        !currentById.TryGetValue(entry.EntryId, out var item))
                    {
                        continue;
                    }

                    if (item.IsEnabled == true)
                    {
                        store.Entries[index] = entry with { RestoredAtUtc = restoredAt };
                        changed = true;
                    }
                }

                if (changed)
                {
                    SaveStoreUnlocked(store);
                }

                return new StartupOptimizationHistoryResult(
                    true,
                    changed
                        ? "Historique Sentinel réconcilié."
                        : "Historique Sentinel déjà cohérent.");
            }
            catch (Exception exception)
            {
                return new StartupOptimizationHistoryResult(
                    false,
                    "Réconciliation impossible : " + exception.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Returns open and restored entries alike, newest disabled first. A read or parse failure
    /// gives an empty list rather than an error.
    /// </summary>
    public IReadOnlyList<StartupOptimizationHistoryEntry> ReadHistory()
    {
        lock (_sync)
        {
            try
            {
                return LoadStoreUnlocked().Entries
                    .OrderByDescending(entry => entry.DisabledAtUtc)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<StartupOptimizationHistoryEntry>();
            }
        }
    }

    /// <summary>
    /// The caller must hold _sync. A missing file gives an empty store. A file holding JSON null
    /// throws InvalidDataException. A null Entries array is replaced by an empty list, so callers
    /// can use Entries directly.
    /// </summary>
    private HistoryStore LoadStoreUnlocked()
    {
        if (!File.Exists(_historyPath))
        {
            return new HistoryStore();
        }

        var json = File.ReadAllText(_historyPath, System.Text.Encoding.UTF8);
        var store = JsonSerializer.Deserialize<HistoryStore>(json, JsonOptions) ?? throw new InvalidDataException("Le fichier d’historique Sentinel est invalide.");
        store.Entries ??= new List<StartupOptimizationHistoryEntry>();
        return store;
    }

    /// <summary>
    /// The JSON goes to a uniquely named temporary file in the same folder, and a move then
    /// replaces the history file. Readers therefore see either the old or the new content in full.
    /// The caller must hold _sync.
    /// </summary>
    private void SaveStoreUnlocked(HistoryStore store)
    {
        var directory = Path.GetDirectoryName(_historyPath);
        // GetDirectoryName yields null or empty for a root or bare path, and CreateDirectory could
        // not be called on it.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Dossier d’historique invalide.");
        }

        Directory.CreateDirectory(directory);
        var tempPath = _historyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var json = JsonSerializer.Serialize(store, JsonOptions);

        try
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(tempPath, json, new System.Text.UTF8Encoding(false));
            File.Move(tempPath, _historyPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. It is still there only
            // when the write or move failed, and a failure to delete it is swallowed so the
            // original exception reaches the caller.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Above the cap, the list is rebuilt with open entries first (true sorts before false in
    /// descending order), then newest DisabledAtUtc first. For example, with 251 entries of which 1
    /// is restored, the restored one is dropped. With 260 open entries, the 10 oldest are dropped.
    /// The kept entries stay in that sorted order.
    /// </summary>
    private static void TrimHistory(HistoryStore store)
    {
        if (store.Entries.Count <= MaximumHistoryEntries)
        {
            return;
        }

        var retained = store.Entries
            .OrderByDescending(entry => entry.RestoredAtUtc is null)
            .ThenByDescending(entry => entry.DisabledAtUtc)
            .Take(MaximumHistoryEntries)
            .ToArray();

        store.Entries.Clear();
        store.Entries.AddRange(retained);
    }

    /// <summary>
    /// The root object of the JSON file; its only property is the Entries array.
    /// </summary>
    private sealed class HistoryStore
    {
        public List<StartupOptimizationHistoryEntry> Entries { get; set; } = new();
    }
}

/// <summary>
/// Result of one classification: the item, its category, a French reason text and an optional key
/// from StartupOptimizationReasons.
/// </summary>
public sealed record StartupOptimizationAssessment(
    StartupItem Item,
    StartupOptimizationCategory Category,
    string Reason,
    string? ReasonKey = null);
