/*
 * Keeps the Stream Deck plugin folder under the user's roaming application data in step with the
 * copy shipped beside the application. SyncIfNeeded compares the two trees. Only when they differ
 * does it stop the companion process running from the installed folder, delete that folder and
 * copy the bundled tree in. I/O and access errors come back in the result instead of being thrown.
 */
using System.Security.Cryptography;
using System.Diagnostics;

namespace Sentinel.Core.Integrations;

/// <param name="Changed">Quand true, le plugin installé a été remplacé par la version fournie.</param>
public sealed record StreamDeckPluginSyncResult(bool Changed, bool Success, string? Error = null);

public static class StreamDeckPluginInstaller
{
    public static string GetBundledPluginDirectory(string appBaseDirectory) =>
        Path.Combine(appBaseDirectory, "StreamDeckPlugin", "com.eldevo.sentinel.sdPlugin");

    /// <summary>Chemin du plugin dans l'installation publique Stream Deck (Windows).</summary>
    public static string GetInstalledPluginDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Elgato",
            "StreamDeck",
            "Plugins",
            "com.eldevo.sentinel.sdPlugin");

    /// <summary>
    /// Recopie le plugin fourni vers l'installation Stream Deck quand les fichiers diffèrent
    /// (taille, ou contenu pour les fichiers qui changent d'une version à l'autre). L'ancienne
    /// installation est supprimée avant la copie. Silencieux si la source n'existe pas.
    /// </summary>
    public static StreamDeckPluginSyncResult SyncIfNeeded(
        string? bundledPluginDir = null,
        string? installedPluginDir = null)
    {
        // Null arguments fall back to the default bundled and installed locations.
        var source = bundledPluginDir ?? GetBundledPluginDirectory(AppContext.BaseDirectory);
        var dest = installedPluginDir ?? GetInstalledPluginDirectory();

        try
        {
            // A missing bundled plugin counts as success with nothing changed, not as an error.
            if (!Directory.Exists(source))
                return new StreamDeckPluginSyncResult(false, true);

            if (PluginMatches(source, dest))
                return new StreamDeckPluginSyncResult(false, true);

            // Runs before the delete because the running executable keeps files in the folder
            // open, which would make Directory.Delete fail.
            TryStopPluginProcess(dest);

            var parent = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);

            // Deleting first removes files that exist only in the old installation, which an
            // overwriting copy would leave behind.
            if (Directory.Exists(dest))
                Directory.Delete(dest, true);

            CopyDirectory(source, dest);

            return new StreamDeckPluginSyncResult(true, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new StreamDeckPluginSyncResult(false, false, ex.Message);
        }
    }

    /// <summary>
    /// Arrête les instances du processus compagnon lancées depuis le dossier du plugin,
    /// qui verrouilleraient ses fichiers pendant la copie.
    /// </summary>
    static void TryStopPluginProcess(string pluginDirectory)
    {
        // Normalizing to exactly one trailing separator makes the prefix test match whole folders
        // only. A process under "…\X.sdPlugin2\" does not match "…\X.sdPlugin\".
        var targetPath = Path.GetFullPath(pluginDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // GetProcessesByName expects the name without its extension.
        foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("EldeVo.Sentinel.StreamDeck.exe")))
        {
            try
            {
                // Reading MainModule can throw for processes this one cannot inspect. The catch
                // below skips those.
                var path = proc.MainModule?.FileName;
                if (path is null || !Path.GetFullPath(path).StartsWith(targetPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                proc.Kill(entireProcessTree: true);
                // Waits at most two seconds for the process to exit before moving on.
                proc.WaitForExit(2000);
            }
            catch
            {
                // ignore: any not accessible process will not stop the installation
            }
            finally
            {
                // Every Process object returned is disposed, including the ones skipped by
                // continue.
                proc.Dispose();
            }
        }
    }

    /// <summary>
    /// Only files present in the source are checked, so extra files in the installed copy do not
    /// count as a difference. The cheap size check runs first, and hashing is done only where equal
    /// sizes can still hide changed content.
    /// </summary>
    static bool PluginMatches(string source, string dest)
    {
        if (!Directory.Exists(dest))
            return false;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var destFile = Path.Combine(dest, rel);
            if (!File.Exists(destFile) || new FileInfo(file).Length != new FileInfo(destFile).Length)
                return false;
            if (ContentChangesBetweenReleases(rel) && !SameContent(file, destFile))
                return false;
        }
        return true;
    }

    /// <summary>
    /// For example, "manifest.json" or "Sentinel.dll" get a content comparison, while a file such
    /// as "app.dll" is compared by size only.
    /// </summary>
    static bool ContentChangesBetweenReleases(string relativePath)
    {
        var name = Path.GetFileName(relativePath);
        return name.StartsWith("EldeVo.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Sentinel.", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
    }

    static bool SameContent(string sourceFile, string destFile)
    {
        using var sourceStream = File.OpenRead(sourceFile);
        using var destStream = File.OpenRead(destFile);
        // Compares the two SHA-256 digests byte by byte.
        return SHA256.HashData(sourceStream).AsSpan().SequenceEqual(SHA256.HashData(destStream));
    }

    static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);
        // Subfolders are created first so that empty ones, which the file loop below would never
        // reach, are reproduced as well.
        foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(destinationDir, rel));
        }
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var dest = Path.Combine(destinationDir, rel);
            var parent = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            // Overwrite matters only if the destination already holds the file. After the delete
            // in SyncIfNeeded the folder starts empty.
            File.Copy(file, dest, overwrite: true);
        }
    }
}
