using System.Security.Cryptography;

namespace Sentinel.Core.Updating;

/// <summary>
/// Remplace ou restaure le contenu d'un dossier d'installation, en retentant les
/// suppressions et copies qui échouent sur des fichiers verrouillés.
/// </summary>
public static class SentinelUpdateDirectoryReplacer
{
    /// <summary>
    /// Vide <paramref name="destinationDir"/> puis y copie tout le contenu de
    /// <paramref name="sourceDir"/>.
    /// </summary>
    public static void Replace(string sourceDir, string destinationDir, RetryPolicy? policy = null, Action<string>? log = null)
    {
        // Both paths are required, and blank or whitespace-only values throw before anything on
        // disk is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDir);

        policy ??= DefaultPolicy;

        // The destination is emptied before the copy, so files the new version no longer ships do
        // not survive. If files stay locked, Empty throws and nothing is copied.
        Empty(destinationDir, policy, log);
        CopyAll(sourceDir, destinationDir, policy);
    }

    /// <summary>
    /// Ramène <paramref name="destinationDir"/> au contenu de <paramref name="backupDir"/> :
    /// les fichiers absents ou différents sont recopiés, ceux que la sauvegarde ne contient
    /// pas sont retirés (un fichier verrouillé reste en place).
    /// </summary>
    public static void Restore(string backupDir, string destinationDir, RetryPolicy? policy = null, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDir);

        policy ??= DefaultPolicy;
        // The destination may be missing after a failed Replace, so it is recreated before files
        // are compared into it.
        Directory.CreateDirectory(destinationDir);

        // Paths are compared case-insensitively, so a file that differs from the backup only in
        // letter case is kept rather than deleted.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(backupDir, file);
            keep.Add(relative);

            var destination = Path.Combine(destinationDir, relative);
            // A file is copied only when it is missing or its content differs, which leaves
            // identical files alone even if they are locked.
            if (!File.Exists(destination) || !SameContent(file, destination))
            {
                if (File.Exists(destination))
                {
                    File.SetAttributes(destination, FileAttributes.Normal);
                }

                CopyFile(file, destination, policy);
            }
        }

        // Ce qui n'est pas dans la sauvegarde est retiré, avec au plus trois tentatives.
        foreach (var file in Directory.GetFiles(destinationDir, "*", SearchOption.AllDirectories))
        {
            if (keep.Contains(Path.GetRelativePath(destinationDir, file)))
            {
                continue;
            }

            try
            {
                // With a policy of 10 attempts, the cap of 3 gives one try plus at most two waits
                // (200 ms, then 300 ms) per leftover file.
                Retry(policy with { Attempts = Math.Min(policy.Attempts, 3) }, () => DeleteFile(file), null, null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("Fichier laissé en place (verrouillé) : " + Path.GetRelativePath(destinationDir, file));
            }
        }

        RemoveEmptyDirectories(destinationDir);
    }

    // On tente d'abord de supprimer l'arbre complet. Quand cet appel échoue malgré les
    // tentatives, on passe fichier par fichier et on signale ceux qui restent verrouillés.
    private static void Empty(string destinationDir, RetryPolicy policy, Action<string>? log)
    {
        if (!Directory.Exists(destinationDir))
        {
            return;
        }

        try
        {
            // If the whole-tree delete still fails after every attempt, the code falls through to
            // deleting file by file instead of giving up.
            Retry(policy, () => DeleteDirectoryTree(destinationDir), log, "la suppression de " + destinationDir);
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Suppression globale impossible ("
                + exception.Message
                + ") : suppression fichier par fichier.");
        }
        
        var locked = new List<string>();
        foreach (var file in Directory.GetFiles(destinationDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                Retry(policy, () => DeleteFile(file), null, null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                locked.Add(Path.GetRelativePath(destinationDir, file));
            }
        }

        if (locked.Count > 0)
        {
            // The message lists at most five locked paths, followed by an ellipsis. For example, 8
            // locked files produce the count 8, five names and ", …".
            throw new IOException("Windows refuse de supprimer "
                + locked.Count
                + " fichier(s) de "
                + destinationDir
                + " (utilisés par un autre processus) : "
                + string.Join(", ", locked.Take(5))
                + (locked.Count > 5 ? ", …" : string.Empty));
        }

        RemoveEmptyDirectories(destinationDir);

        // The root can survive RemoveEmptyDirectories when another process holds it; this is not
        // an error because it is empty.
        if (Directory.Exists(destinationDir))
        {
            // Le dossier vide est laissé en place : la copie s'y fait sans problème.
            log?.Invoke("Le dossier racine reste tenu par un autre processus mais il est vide : la copie s'y fait directement.");
        }
    }

    private static void DeleteDirectoryTree(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (UnauthorizedAccessException)
        {
            // Un fichier en lecture seule ne se supprime pas : on retire l'attribut et
            // on relaisse l'erreur remonter pour que la tentative suivante recommence.
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            // Rethrowing lets Retry count this failure, and the next attempt runs with the
            // read-only attributes already cleared.
            throw;
        }
    }

    private static void DeleteFile(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // The read-only attribute is cleared first; otherwise File.Delete would fail on it
                // with UnauthorizedAccessException.
                File.SetAttributes(file, FileAttributes.Normal);
            }

            File.Delete(file);
        }
        catch (FileNotFoundException)
        {
            // Déjà parti : le résultat voulu est atteint.
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    // Retire les dossiers devenus vides, du plus profond au moins profond, puis la racine
    // si elle est vide.
    private static void RemoveEmptyDirectories(string root)
    {
        // Longer paths are taken first, so a child is removed before its parent checks whether it
        // is empty.
        foreach (var directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Non vide ou verrouillé : il reste.
            }
        }

        try
        {
            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void CopyAll(string sourceDir, string destinationDir, RetryPolicy policy)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destinationDir, Path.GetRelativePath(sourceDir, directory)));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            CopyFile(file, Path.Combine(destinationDir, Path.GetRelativePath(sourceDir, file)), policy);
        }
    }

    private static void CopyFile(string source, string destination, RetryPolicy policy)
    {
        var parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        Retry(policy, () => File.Copy(source, destination, overwrite: true), null, null);
    }

    private static bool SameContent(string first, string second)
    {
        try
        {
            // A cheap length check runs before hashing; files of different sizes are never read.
            if (new FileInfo(first).Length != new FileInfo(second).Length)
            {
                return false;
            }

            using var left = File.OpenRead(first);
            using var right = File.OpenRead(second);
            return SHA256.HashData(left).AsSpan().SequenceEqual(SHA256.HashData(right));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read counts as different, which makes the caller attempt a
            // copy over it.
            return false;
        }
    }

    private static void Retry(RetryPolicy policy, Action action, Action<string>? log, string? what)
    {
        var delay = policy.InitialDelay;
        // The loop has no bound of its own. It exits on success, on a missing directory, or when
        // the exception filter turns false and the error propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (DirectoryNotFoundException)
            {
                // Rien à supprimer.
                return;
            }
            catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException)
                && attempt < Math.Max(1, policy.Attempts))
            {
                // Only the first failure is logged, so a long retry run produces a single line.
                if (attempt == 1 && what is not null)
                {
                    log?.Invoke("Nouvelle tentative pour " + what + " (" + exception.Message + ")");
                }

                Thread.Sleep(delay);
                // The delay grows by half each time, capped at MaxDelay: with the default policy
                // it goes 200, 300, 450, 675, then stays at 1000 ms.
                delay = TimeSpan.FromMilliseconds(Math.Min(policy.MaxDelay.TotalMilliseconds, delay.TotalMilliseconds * 1.5));
            }
        }
    }

    /// <summary>Réglages par défaut : 10 tentatives, attente de 200 ms portée au plus à 1 s.</summary>
    public static RetryPolicy DefaultPolicy { get; } = new(
        Attempts: 10,
        InitialDelay: TimeSpan.FromMilliseconds(200),
        MaxDelay: TimeSpan.FromSeconds(1));

    /// <summary>Combien de fois et à quel rythme on retente un fichier verrouillé.</summary>
    public sealed record RetryPolicy(int Attempts, TimeSpan InitialDelay, TimeSpan MaxDelay);
}
