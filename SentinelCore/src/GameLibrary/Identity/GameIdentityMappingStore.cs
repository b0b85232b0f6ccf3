using System.Security.Cryptography;
using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.GameLibrary.Identity;

/// <summary>
/// Executable-to-game mappings the user confirmed, kept in a JSON file; by default
/// %ProgramData%\EldeVo\Sentinel\GameLibrary\game-identity-mappings.json. A missing or unreadable
/// file reads as no mapping.
/// </summary>
public sealed class GameIdentityMappingStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _sync = new();

    public GameIdentityMappingStore(string? path)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo",
            "Sentinel",
            "GameLibrary",
            "game-identity-mappings.json");
    }

    public IReadOnlyList<GameIdentityMapping> Load()
    {
        lock (_sync)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<List<GameIdentityMapping>>(File.ReadAllText(_path)) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Records the mapping with the game's install directory and, when a path is given, the file's
    /// fingerprint; it replaces an earlier mapping of the same path (or of the same name when no path
    /// is known).
    /// </summary>
    public GameIdentityMapping RegisterConfirmedMapping(string? executablePath, string executableName, InstalledGame game)
    {
        ArgumentNullException.ThrowIfNull(game);
        var path = GameLibraryPath.Normalize(executablePath);
        var mapping = new GameIdentityMapping(
            game.Id,
            GameLibraryPath.NormalizeExecutableName(executableName),
            path,
            GameLibraryPath.Normalize(game.InstallDirectory),
            path is null ? null : CreateFingerprint(path),
            DateTime.UtcNow);

        lock (_sync)
        {
            var mappings = Load()
                .Where(existing => path is not null
                    ? !string.Equals(existing.ExecutablePath, path, StringComparison.OrdinalIgnoreCase)
                    : existing.ExecutablePath is not null ||
                      !string.Equals(existing.ExecutableName, mapping.ExecutableName, StringComparison.OrdinalIgnoreCase))
                .Append(mapping)
                .ToList();
            DriverFileSupport.WriteAtomically(_path, JsonSerializer.Serialize(mappings, JsonOptions));
        }

        return mapping;
    }

    public static GameIdentityFileFingerprint CreateFingerprint(string path)
    {
        var info = new FileInfo(path);
        using var stream = File.OpenRead(path);
        return new GameIdentityFileFingerprint(info.Length, info.LastWriteTimeUtc, Convert.ToHexString(SHA256.HashData(stream)));
    }
}
