using System.Text.Json;

namespace Sentinel.Core.GameMode;

/// <summary>
/// État persistant de l'automatisation du Mode Jeu.
/// </summary>
public sealed record GameModeAutomationStatus(bool Enabled);

/// <summary>
/// Persiste séparément la détection automatique afin de conserver le choix
/// utilisateur lors d'un basculement Jeu/Normal automatique.
/// </summary>
public sealed class GameModeAutomationPreferenceService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    private readonly string _path;
    private readonly object _sync = new();

    /// <summary>Initialise le service avec un dossier de stockage optionnel pour les tests.</summary>
    public GameModeAutomationPreferenceService(string? stateDirectory = null)
    {
        // A directory supplied by tests replaces the machine-wide application data folder shared
        // by all users.
        var directory = stateDirectory
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EldeVo", "Sentinel", "GameMode");
        _path = Path.Combine(directory, "game-mode-automation-preference.json");
    }

    /// <summary>Retourne le choix persistant, avec activation par défaut.</summary>
    public bool GetEnabled()
    {
        lock (_sync)
        {
            try
            {
                // A missing file, an empty JSON value or any read or parse error all fall back to
                // enabled, so automatic detection stays on by default.
                if (!File.Exists(_path)) return true;
                var value = JsonSerializer.Deserialize<GameModeAutomationPreference>(
                    File.ReadAllText(_path), JsonOptions);
                return value?.Enabled ?? true;
            }
            catch { return true; }
        }
    }

    /// <summary>Persiste atomiquement le choix de l'utilisateur.</summary>
    public bool SetEnabled(bool enabled)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(_path) ?? throw new InvalidOperationException(
                    "Dossier de préférence Mode Jeu automatique invalide."));
            var tempPath = _path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(tempPath, JsonSerializer.Serialize(
                    new GameModeAutomationPreference(enabled), JsonOptions));
                // Writing to a unique temporary file and then moving it over the target keeps
                // readers from ever seeing a half-written preference file.
                File.Move(tempPath, _path, overwrite: true);
            }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
            return enabled;
        }
    }

    private sealed record GameModeAutomationPreference(bool Enabled);
}
