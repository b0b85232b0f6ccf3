/*
 * Stores per-user settings as a JSON file under the local application data folder and manages a
 * per-user Windows Run registry value that launches the tray program at sign-in. Load and Save
 * both pass settings through Normalize, so callers only ever see or persist a known startup page
 * and a trimmed display name. The registry side is layered: GetTrayStartupRegistration reads the
 * Run value, SetTrayStartup writes or deletes it and reads it back to confirm, and
 * ReconcileTrayStartup uses both to bring the registry in line with a stored preference.
 * FindTrayExecutable supplies the path that gets registered.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Sentinel.Core.Settings;

public sealed class SentinelUserSettingsService
{
    private const string DefaultRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string DefaultRunValueName = "EldeVo Sentinel Tray";
    /// <summary>
    /// Case-insensitive property matching lets a hand-edited file with differently cased keys still
    /// load; indented output keeps the saved file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Both registry settings come from the constructor, falling back to the per-user Run key and
    /// the default value name.
    /// </summary>
    private readonly string _runKeyPath;
    private readonly string _runValueName;

    public SentinelUserSettingsService(string? settingsPath = null, string? runKeyPath = null, string? runValueName = null)
    {
        SettingsPath = settingsPath ?? Path.Combine(GetDataDirectory(), "user-settings.json");
        _runKeyPath = runKeyPath ?? DefaultRunKeyPath;
        _runValueName = runValueName ?? DefaultRunValueName;
    }

    public string SettingsPath { get; }
    /// <summary>
    /// Recomputed on each access from the local application data folder, regardless of any
    /// settingsPath given to the constructor.
    /// </summary>
    public string DataDirectory => GetDataDirectory();

    public SentinelUserSettings Load()
    {
        // Defaults stand when the file is absent, when reading or parsing throws, or when the JSON
        // is the literal null.
        SentinelUserSettings settings = SentinelUserSettings.Default;
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath, Encoding.UTF8);
                settings = JsonSerializer.Deserialize<SentinelUserSettings>(json, JsonOptions) ?? SentinelUserSettings.Default;
            }
        }
        catch
        {
            settings = SentinelUserSettings.Default;
        }

        // Normalize also runs on the fallback path, so every caller gets the same cleaned shape.
        return Normalize(settings);
    }

    public void Save(SentinelUserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        SentinelUserSettings normalized = Normalize(settings);
        Directory.CreateDirectory(DataDirectory);
        // The JSON is written in full to a sibling .tmp file first, and the real file is only
        // replaced by the final move.
        string temporaryPath = SettingsPath + ".tmp";
        string json = JsonSerializer.Serialize(normalized, JsonOptions);
        // UTF-8 without a byte order mark; Load reads it back as UTF-8.
        File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));
        File.Move(temporaryPath, SettingsPath, overwrite: true);
    }

    public SentinelUserSettings Reset()
    {
        SentinelUserSettings current = Load();
        // Only the tray-startup flag survives a reset, because it mirrors the Run registry value,
        // which Reset does not touch.
        SentinelUserSettings reset = SentinelUserSettings.Default with
        {
            StartTrayWithWindows = current.StartTrayWithWindows
        };
        Save(reset);
        return reset;
    }

    public TrayStartupRegistration GetTrayStartupRegistration()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_runKeyPath, writable: false);
            string? command = key?.GetValue(_runValueName) as string;
            string? executable = ParseExecutable(command);
            // Enabled means any non-blank command is stored, even one whose executable cannot be
            // parsed; a missing key or any registry error reports disabled.
            return new TrayStartupRegistration(!string.IsNullOrWhiteSpace(command), executable, command);
        }
        catch
        {
            return new TrayStartupRegistration(false, null, null);
        }
    }

    public TrayStartupUpdateResult SetTrayStartup(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(_runKeyPath, writable: true)
                ?? throw new InvalidOperationException("Registre utilisateur Sentinel indisponible.");

            if (!enabled)
            {
                // A missing value is not an error here; success is judged by reading the value
                // back as absent.
                key.DeleteValue(_runValueName, throwOnMissingValue: false);
                bool removed = key.GetValue(_runValueName) is null;
                return new TrayStartupUpdateResult(
                    removed,
                    false,
                    removed ? "L'icône Sentinel ne démarrera plus automatiquement." : "La suppression de l'inscription Windows n'a pas pu être confirmée.",
                    null);
            }

            string? executablePath = FindTrayExecutable();
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return new TrayStartupUpdateResult(false, false, "L'exécutable du Tray Sentinel n'a pas été trouvé.", null);
            }

            // Quoting keeps a path containing spaces intact when Windows splits the command at
            // sign-in, and ParseExecutable relies on the same quotes.
            string command = Quote(executablePath);
            key.SetValue(_runValueName, command, RegistryValueKind.String);
            string? stored = key.GetValue(_runValueName) as string;
            // Confirmation requires the read-back string to match exactly, ordinal and
            // case-sensitive.
            bool written = string.Equals(stored, command, StringComparison.Ordinal);
            bool applied = written;
            return new TrayStartupUpdateResult(
                written,
                applied,
                applied
                    ? "L'icône Sentinel démarrera avec la session Windows."
                    : "L'inscription Windows n'a pas pu être confirmée après écriture.",
                executablePath);
        }
        catch (Exception exception)
        {
            // After a failure, Enabled is re-read from the registry so it reports the real state
            // rather than the requested one.
            return new TrayStartupUpdateResult(false, GetTrayStartupRegistration().Enabled, exception.GetBaseException().Message, null);
        }
    }

    /// <summary>
    /// Rend l'état réel de l'inscription Windows (HKCU\...\Run) cohérent avec la préférence
    /// utilisateur persistée, au démarrage du Tray. Corrige le cas où celle-ci aurait été supprimée
    /// hors application.
    /// </summary>
    public TrayStartupReconciliationResult ReconcileTrayStartup(bool preferredEnabled)
    {
        TrayStartupRegistration current = GetTrayStartupRegistration();

        if (preferredEnabled)
        {
            string? canonicalExecutable = FindTrayExecutable();
            // The registration counts as matching only if it exists, its executable parses, a
            // current executable can be found, and the two resolve to the same full path; any
            // missing piece triggers a rewrite.
            bool alreadyConform = current.Enabled
                && !string.IsNullOrWhiteSpace(current.ExecutablePath)
                && !string.IsNullOrWhiteSpace(canonicalExecutable)
                && PathsEqual(current.ExecutablePath!, canonicalExecutable!);

            if (alreadyConform)
            {
                return new TrayStartupReconciliationResult(false, true, "Inscription Windows déjà conforme à la préférence utilisateur (ON).");
            }

            TrayStartupUpdateResult repaired = SetTrayStartup(true);
            string message = repaired.Success
                ? "Inscription Windows réparée pour correspondre à la préférence utilisateur (ON)."
                : "Réparation de l'inscription Windows impossible pour l'instant : " + repaired.Message;
            // ActionTaken is true whenever a write was attempted, even if it failed; Enabled then
            // comes from that attempt.
            return new TrayStartupReconciliationResult(true, repaired.Enabled, message);
        }

        if (!current.Enabled)
        {
            return new TrayStartupReconciliationResult(false, false, "Aucune inscription Windows résiduelle : rien à faire.");
        }

        // The preference is off but a value is present, so it is deleted rather than left in
        // place.
        TrayStartupUpdateResult removed = SetTrayStartup(false);
        string cleanupMessage = removed.Success
            ? "Inscription Windows résiduelle supprimée pour correspondre à la préférence utilisateur (OFF)."
            : "Suppression de l'inscription résiduelle impossible pour l'instant : " + removed.Message;
        return new TrayStartupReconciliationResult(true, removed.Enabled, cleanupMessage);
    }

    /// <summary>
    /// Compares case-insensitively after resolving each path to full form; if GetFullPath throws on
    /// a malformed path, the raw strings are compared instead.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        try
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static SentinelUserSettings Normalize(SentinelUserSettings settings)
    {
        // Any value outside the five known pages, including null, becomes "Accueil"; for example
        // "Settings" maps to "Accueil" while "GameMode" is kept.
        string page = settings.StartupPage switch
        {
            "Accueil" => "Accueil",
            "Dashboard" => "Dashboard",
            "Monitoring" => "Monitoring",
            "Diagnostic" => "Diagnostic",
            "GameMode" => "GameMode",
            _ => "Accueil"
        };

        return settings with
        {
            StartupPage = page,
            DisplayName = NormalizeDisplayName(settings.DisplayName)
        };
    }

    /// <summary>
    /// Normalise un pseudo : null/IsNullOrWhiteSpace -> string.Empty (anonyme), sinon trim + cappe a 24 caracteres.
    /// </summary>
    public static string NormalizeDisplayName(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return string.Empty;
        }

        string trimmed = rawName.Trim();
        // Trimming happens before the cap, so "  Alice  " becomes "Alice" and a 30-character name
        // keeps its first 24 characters.
        return trimmed.Length > 24 ? trimmed[..24] : trimmed;
    }

    private static string GetDataDirectory()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "EldeVo", "Sentinel");
    }

    /// <summary>
    /// Tries candidates in a fixed order and returns the first existing file, or null when none
    /// exist: the running process if it is the main app executable, then fixed build-output paths,
    /// then the file of any running process with the tray's process name, then a list of install
    /// and build locations.
    /// </summary>
    internal static string? FindTrayExecutable()
    {
        string currentPath = Environment.ProcessPath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(currentPath)
            && string.Equals(Path.GetFileName(currentPath), "EldeVo Sentinel.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(currentPath))
        {
            return currentPath;
        }

        string devDirect = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Documents", "EldeVo-Sentinel-v0.1-dev1", "Sentinel.App", "bin", "Release", "net8.0-windows", "EldeVo Sentinel.exe");
        if (File.Exists(devDirect))
        {
            return devDirect;
        }

        string devDirectDebug = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Documents", "EldeVo-Sentinel-v0.1-dev1", "Sentinel.App", "bin", "Debug", "net8.0-windows", "EldeVo Sentinel.exe");
        if (File.Exists(devDirectDebug))
        {
            return devDirectDebug;
        }
        
        Process[] procs = Process.GetProcessesByName("EldeVo.Sentinel.Tray");
        foreach (Process p in procs)
        {
            try
            {
                // Reading MainModule can throw for a protected process or one that has already
                // exited; the catch skips to the next process.
                string? path = p.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return path;
                }
            }
            catch
            {
                // accès refusé ou process terminé
            }
            finally
            {
                // Runs even when this process's path is returned, so the returned process is
                // disposed too.
                p.Dispose();
            }
        }
        
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // FirstOrDefault checks the array in order, so earlier entries take precedence when
        // several exist.
        return new[]
        {
            Path.Combine(programFiles, "EldeVo", "Sentinel", "Tray", "EldeVo.Sentinel.Tray.exe"),
            Path.Combine(userProfile, "Documents", "EldeVo-Sentinel-v0.1-dev1", "Sentinel.Tray", "bin", "Release", "net8.0-windows", "EldeVo.Sentinel.Tray.exe"),
            Path.Combine(userProfile, "Documents", "EldeVo-Sentinel-v0.1-dev1", "Sentinel.Tray", "bin", "Debug", "net8.0-windows", "EldeVo.Sentinel.Tray.exe"),
            Path.Combine(userProfile, "Documents", "EldeVo-Sentinel-v0.1-dev1", "publish", "tray-win-x64-v9", "EldeVo.Sentinel.Tray.exe"),
            Path.Combine(localAppData, "Programs", "EldeVo Sentinel", "EldeVo.Sentinel.Tray.exe"),
            Path.Combine(programFiles, "EldeVo", "Sentinel", "EldeVo.Sentinel.Tray.exe")
        }.FirstOrDefault(File.Exists);
    }

    private static string Quote(string path) => "\"" + path + "\"";

    /// <summary>
    /// Extracts the executable from a Run command: a quoted command yields the text inside the
    /// first pair of quotes, so "\"C:\\A B\\t.exe\" -x" gives C:\A B\t.exe. Otherwise it yields
    /// everything before the first space, so "C:\\t.exe -x" gives C:\t.exe.
    /// </summary>
    private static string? ParseExecutable(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        string trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            int end = trimmed.IndexOf('"', 1);
            // An empty pair of quotes, or an opening quote with no closing one, falls through to
            // the space split, which then keeps the leading quote character.
            if (end > 1)
            {
                return trimmed[1..end];
            }
        }

        int space = trimmed.IndexOf(' ');
        return space > 0 ? trimmed[..space] : trimmed;
    }
}

/// <summary>
/// Success means the requested write or delete was confirmed by reading the value back; Enabled is
/// the registration state afterwards, and ExecutablePath is set only after a successful enable.
/// </summary>
public sealed record TrayStartupUpdateResult(bool Success, bool Enabled, string Message, string? ExecutablePath);

/// <summary>
/// ActionTaken reports whether the registry was modified or an attempt was made; Enabled is the
/// resulting registration state.
/// </summary>
public sealed record TrayStartupReconciliationResult(bool ActionTaken, bool Enabled, string Message);
