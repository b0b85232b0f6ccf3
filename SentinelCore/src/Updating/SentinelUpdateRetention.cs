/*
 * Deletes leftover update backup folders and superseded staged packages in two independent passes,
 * each looking only at the direct children of one root and touching an entry only when its name
 * matches a strict pattern. PruneBackups and PruneStaging share IsReparsePoint, which skips links,
 * junctions and any entry whose attributes cannot be read, and TryDelete, which makes up to three
 * attempts and reports failure instead of throwing. Both return how many entries were removed; a
 * locked entry is only logged and lowers that count. PruneBackupsOfSuccessfulUpdate runs
 * PruneBackups with nothing kept, but only after a checkpoint reports success.
 */
using System.Text.RegularExpressions;

namespace Sentinel.Core.Updating;

/// <summary>
/// Borne le poids disque que les mises à jour laissent derrière elles : anciennes
/// sauvegardes et paquets téléchargés dépassés.
/// </summary>
public static class SentinelUpdateRetention
{
    /// <summary>Âge, mesuré sur l'heure de dernière écriture, au-delà duquel un
    /// téléchargement partiel est supprimé.</summary>
    public static readonly TimeSpan StalePartialAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Backup folder names are 32 hex digits, a hyphen, then "app" or "service", in any case; a
    /// folder with any other name is never a candidate.
    /// </summary>
    private static readonly Regex BackupFolder = new(
        @"^[0-9a-f]{32}-(app|service)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A fixed prefix, a three-part numeric version, .zip or .exe, then an optional tail that is
    /// either ".extract" or a 32-hex-digit segment plus ".partial"; PruneStaging reads the tail
    /// group to tell partial downloads apart.
    /// </summary>
    private static readonly Regex StagedPackage = new(
        @"^EldeVo-Sentinel-(?<version>\d+\.\d+\.\d+)\.(zip|exe)(?<tail>\.extract|\.[0-9a-f]{32}\.partial)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Supprime les sauvegardes absentes de <paramref name="keepDirectories"/>.
    /// Les points d'analyse (liens, jonctions) ne sont jamais supprimés.
    /// </summary>
    public static int PruneBackups(string backupsRoot, IEnumerable<string> keepDirectories, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupsRoot);
        ArgumentNullException.ThrowIfNull(keepDirectories);
        if (!Directory.Exists(backupsRoot))
        {
            return 0;
        }

        // Both sides are compared as full paths ignoring case, so a relative or differently cased
        // keep entry still protects its folder.
        var keep = new HashSet<string>(keepDirectories.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var deleted = 0;
        foreach (var directory in Directory.GetDirectories(backupsRoot))
        {
            if (!BackupFolder.IsMatch(Path.GetFileName(directory)) || keep.Contains(Path.GetFullPath(directory)))
            {
                continue;
            }

            // The name check runs first; a matching folder that is a link or junction is left
            // alone rather than deleted.
            if (IsReparsePoint(directory))
            {
                continue;
            }

            if (TryDelete(directory))
            {
                deleted++;
            }
            else
            {
                log?.Invoke("Sauvegarde ancienne laissée en place (verrouillée) : " + Path.GetFileName(directory));
            }
        }

        return deleted;
    }

    public static string GetDefaultBackupsRoot()
    {
        return Path.Combine(SentinelUpdateCheckpointStore.GetDefaultDirectory(), "Backups");
    }

    public static int PruneBackupsOfSuccessfulUpdate(string backupsRoot, string checkpointPath, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpointPath);
        // A missing or unreadable checkpoint, a null one, or any status other than Success prunes
        // nothing and returns 0.
        if (!SentinelUpdateCheckpointStore.TryLoad(checkpointPath, out var checkpoint)
            || checkpoint is null
            || checkpoint.Status != SentinelUpdateCheckpointStatus.Success)
        {
            return 0;
        }

        return PruneBackups(backupsRoot, Array.Empty<string>(), log);
    }

    /// <summary>
    /// Efface les paquets téléchargés dont la version ne dépasse pas
    /// <paramref name="currentVersion"/>, ainsi que les téléchargements partiels plus
    /// récents restés sans écriture depuis plus de <see cref="StalePartialAge"/>.
    /// </summary>
    public static int PruneStaging(
        string stagingRoot,
        string currentVersion,
        DateTime? nowUtc = null,
        Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        // An unparsable current version disables staging pruning entirely instead of throwing.
        if (!Directory.Exists(stagingRoot) || !Version.TryParse(currentVersion, out var current))
        {
            return 0;
        }

        var now = nowUtc ?? DateTime.UtcNow;
        var deleted = 0;
        // The listing is copied into an array first, so deletions inside the loop do not alter the
        // enumeration.
        foreach (var path in Directory.EnumerateFileSystemEntries(stagingRoot).ToArray())
        {
            var match = StagedPackage.Match(Path.GetFileName(path));
            if (!match.Success
                || !Version.TryParse(match.Groups["version"].Value, out var version)
                || IsReparsePoint(path))
            {
                continue;
            }

            var partial = match.Groups["tail"].Value.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
            // With current version 2.4.0: a 2.3.9 or 2.4.0 package is deleted; a 2.5.0 ".extract"
            // entry is kept whatever its age; a 2.5.0 ".partial" file last written 30 hours ago is
            // deleted, one written 10 hours ago is kept.
            var superseded = version <= current;
            if (partial && !superseded)
            {
                superseded = now - File.GetLastWriteTimeUtc(path) > StalePartialAge;
            }

            if (!superseded)
            {
                continue;
            }

            if (TryDelete(path))
            {
                deleted++;
            }
            else
            {
                log?.Invoke("Paquet ancien laissé en place (verrouillé) : " + Path.GetFileName(path));
            }
        }

        return deleted;
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Attributes that cannot be read count as a reparse point, so the entry is skipped
            // rather than deleted blindly.
            return true;
        }
    }

    private static bool TryDelete(string path)
    {
        // Three attempts with 100 ms pauses between them, so a locked entry costs at most about
        // 200 ms before false is returned.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Entries can be folders or files; an entry already gone satisfies neither branch
                // and still counts as deleted.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
                else if (File.Exists(path))
                {
                    // The read-only attribute is cleared first because File.Delete fails on a
                    // read-only file.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }

                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }

        return false;
    }
}
