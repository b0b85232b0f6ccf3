namespace Sentinel.Core.Drivers;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Historique borné des opérations de pilotes, drapeau « à redémarrer » compris. L'écriture
/// prend un verrou, remplace le fichier en atomique et met de côté un fichier illisible au
/// lieu de le perdre.
/// </summary>
public sealed class DriverHistoryStore
{
    /// <summary>Taille maximale de l'historique, événements les plus récents d'abord.</summary>
    public const int MaximumEntries = 200;

    /// <summary>
    /// Enum values are written and read as names, so reordering the enum members does not change
    /// the meaning of existing files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    /// <summary>
    /// One gate per instance: two stores on the same path do not exclude each other, and neither do
    /// separate processes.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Emplacement par défaut d'un poste : <c>Sentinel/Drivers/history.json</c>.</summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Drivers", "history.json");

    /// <param name="path">Emplacement du fichier, le dossier sera créé au besoin.</param>
    public DriverHistoryStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>Lit l'historique, le plus récent d'abord, vide si le fichier est absent ou illisible.</summary>
    public IReadOnlyList<DriverHistoryEntry> Load()
    {
        lock (_gate)
        {
            return LoadLocked();
        }
    }

    /// <summary>Vrai si une entrée de l'historique porte cet identifiant de tâche.</summary>
    public bool ContainsJob(string jobId)
    {
        lock (_gate)
        {
            return LoadLocked().Any(entry => entry.JobId == jobId);
        }
    }

    /// <summary>Ajoute une opération en tête, l'entrée la plus ancienne tombe au-delà de la taille maximale.</summary>
    public void Add(DriverHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            // Load and save run under the same lock, so two concurrent adds cannot both start from
            // the same list and lose one entry.
            var list = LoadLocked().ToList();
            list.Insert(0, entry);
            // The new entry sits at index 0, so the cap drops the oldest; with 200 stored, adding
            // one writes 200 again.
            Save(list.Take(MaximumEntries).ToList());
        }
    }

    /// <summary>Note la restauration faite depuis une entrée.</summary>
    public void MarkRolledBack(string id, string rollbackId)
    {
        lock (_gate)
        {
            var list = LoadLocked().ToList();
            // An unknown id leaves the file untouched, and only the first entry with that id is
            // marked.
            var index = list.FindIndex(entry => entry.Id == id);
            if (index < 0)
            {
                return;
            }

            // Records are immutable, so the entry is replaced by a copy with only the rollback
            // link changed.
            list[index] = list[index] with { RolledBackById = rollbackId };
            Save(list);
        }
    }

    private List<DriverHistoryEntry> LoadLocked()
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        try
        {
            var file = JsonSerializer.Deserialize<HistoryFile>(File.ReadAllText(_path), Options);
            // Entries with a blank id are dropped on read, and the next save removes them from the
            // file.
            return file?.Entries?.Where(entry => !string.IsNullOrWhiteSpace(entry.Id)).ToList() ?? [];
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Illisible ou altéré, l'historique repart vide, le fichier gênant est gardé de côté.
            DriverFileSupport.KeepUnreadable(_path);
            return [];
        }
    }

    /// <summary>
    /// The schema version is always written as 1; reading never checks it.
    /// </summary>
    private void Save(List<DriverHistoryEntry> list) =>
        DriverFileSupport.WriteAtomically(_path, JsonSerializer.Serialize(new HistoryFile(1, list), Options));

    private sealed record HistoryFile(int SchemaVersion, List<DriverHistoryEntry>? Entries);
}
