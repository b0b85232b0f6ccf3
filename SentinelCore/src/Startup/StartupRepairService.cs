/*
 * Repairs Run and RunOnce registry startup entries whose executable file is missing by finding a
 * single existing file with the same name elsewhere. RepairMissingPaths sends each flagged item
 * through RepairSingle, which calls FindCandidates to gather paths from three sources: the same
 * relative path on other fixed drives, App Paths keys, and Uninstall keys. Only existing files
 * with the expected name are kept. When exactly one candidate remains, RewriteRegistryCommand
 * rereads the live value, swaps in the new executable while keeping the arguments, and reads the
 * value back to confirm it. If that check fails, it writes the old value back. The helpers share
 * no state and get everything they need through parameters.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace Sentinel.Core.Startup;

/// <summary>
/// Répare uniquement les entrées Run/RunOnce dont l'exécutable est absent, en recherchant une copie fiable du même fichier.
/// </summary>
public sealed class StartupRepairService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string AppPathsRoot = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Répare les éléments de démarrage dont l'exécutable est absent.
    /// </summary>
    /// <param name="items">Liste des éléments à examiner pour réparation.</param>
    /// <returns>Résultats des réparations effectuées.</returns>
    public StartupRepairBatchResult RepairMissingPaths(IEnumerable<StartupItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Only items whose ExecutableExists is false are attempted, and every other item is left
        // out of the batch result entirely.
        return new StartupRepairBatchResult(items
            .Where(item => item.ExecutableExists == false)
            .Select(RepairSingle)
            .ToArray());
    }

    /// <summary>
    /// Répare un élément de démarrage s'il pointe vers un chemin invalide et qu'un remplaçant fiable est trouvé.
    /// </summary>
    /// <param name="item">Élément de démarrage à réparer.</param>
    /// <returns>Résultat de la tentative de réparation.</returns>
    private static StartupRepairResult RepairSingle(StartupItem item)
    {
        if (item.Source is not (StartupItemSource.RegistryRun or StartupItemSource.RegistryRunOnce))
            return new StartupRepairResult(item.Name, StartupRepairStatus.Unsupported, "source non réparable automatiquement");
        // Candidate search needs a drive root and a file name, so relative or empty paths are
        // rejected before any lookup.
        if (string.IsNullOrWhiteSpace(item.ExecutablePath) || !Path.IsPathFullyQualified(item.ExecutablePath))
            return new StartupRepairResult(item.Name, StartupRepairStatus.Unsupported, "chemin exécutable non exploitable");

        var candidates = FindCandidates(item).ToArray();
        if (candidates.Length == 0)
            return new StartupRepairResult(item.Name, StartupRepairStatus.NoCandidate, "aucun emplacement fiable trouvé");
        // With two or more matches the code declines to guess which file is right and writes
        // nothing.
        if (candidates.Length > 1)
            return new StartupRepairResult(item.Name, StartupRepairStatus.Ambiguous, "plusieurs emplacements possibles, aucune modification");

        return RewriteRegistryCommand(item, candidates[0]);
    }

    private static StartupRepairResult RewriteRegistryCommand(StartupItem item, string candidate)
    {
        var hive = item.Scope == StartupItemScope.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        // The view is chosen from the item's Location text: "Registry32" selects the 32-bit view,
        // and anything else, including other redirections, falls back to the 64-bit view.
        var view = item.Location.Contains("Registry32", StringComparison.OrdinalIgnoreCase)
            ? RegistryView.Registry32
            : RegistryView.Registry64;
        var subKey = item.Source == StartupItemSource.RegistryRunOnce ? RunOnceKey : RunKey;

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey, writable: true);
            if (key is null) return new StartupRepairResult(item.Name, StartupRepairStatus.SourceChanged, "entrée de démarrage introuvable");
            // Reading without expansion keeps %VARIABLES% literal, so the later write puts back
            // the same unexpanded form.
            if (key.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string original || string.IsNullOrWhiteSpace(original))
                return new StartupRepairResult(item.Name, StartupRepairStatus.SourceChanged, "commande de démarrage modifiée ou absente");

            // The entry is checked again against the live registry value. If it was fixed in the
            // meantime, the result is SourceChanged instead of an overwrite.
            var currentPath = ExtractExecutablePath(Environment.ExpandEnvironmentVariables(original.Trim()));
            if (currentPath is not null && File.Exists(currentPath))
                return new StartupRepairResult(item.Name, StartupRepairStatus.SourceChanged, "le chemin est déjà valide après actualisation");

            // The replacement is built from the unexpanded original, so arguments after the
            // executable survive unchanged.
            var repaired = ReplaceExecutablePath(original, candidate);
            // Writing with the existing kind keeps ExpandString values from being turned into
            // plain strings.
            var valueKind = key.GetValueKind(item.Name);
            key.SetValue(item.Name, repaired, valueKind);

            // A read-back checks that the stored command now resolves to an existing file after
            // expansion.
            var verified = key.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            var verifiedPath = verified is null ? null : ExtractExecutablePath(Environment.ExpandEnvironmentVariables(verified.Trim()));
            if (verifiedPath is null || !File.Exists(verifiedPath))
            {
                key.SetValue(item.Name, original, valueKind);
                return new StartupRepairResult(item.Name, StartupRepairStatus.Failed, "vérification échouée, ancienne commande restaurée");
            }

            return new StartupRepairResult(item.Name, StartupRepairStatus.Repaired, $"réparé vers {candidate}", original, repaired);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // This typically happens when a LocalMachine key is opened for writing without
            // elevation.
            return new StartupRepairResult(item.Name, StartupRepairStatus.RequiresAdministrator, "droits administrateur requis");
        }
        catch (Exception exception)
        {
            return new StartupRepairResult(item.Name, StartupRepairStatus.Failed, $"échec : {exception.GetBaseException().Message}");
        }
    }

    private static IEnumerable<string> FindCandidates(StartupItem item)
    {
        // Non-null is guaranteed here because RepairSingle rejects blank paths before calling
        // this.
        var expectedFullPath = item.ExecutablePath!;
        var expectedFileName = Path.GetFileName(expectedFullPath);
        if (string.IsNullOrWhiteSpace(expectedFileName))
            return [];

        // The case-insensitive set merges the same path when several sources report it, for
        // example an App Paths entry present in both registry views.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddDriveSwapCandidates(candidates, expectedFullPath, expectedFileName);
        // A machine-wide entry only takes locations registered machine-wide.
        var hives = item.Scope == StartupItemScope.CurrentUser
            ? new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }
            : new[] { RegistryHive.LocalMachine };
        AddAppPathCandidates(candidates, expectedFileName, hives);
        AddUninstallCandidates(candidates, expectedFileName, hives);

        // Final filter: each path must exist now and end in exactly the expected file name.
        candidates.RemoveWhere(path => !File.Exists(path)
            || !string.Equals(Path.GetFileName(path), expectedFileName, StringComparison.OrdinalIgnoreCase));
        // Sorting gives a stable order. The caller only uses the array when it holds one element.
        return candidates.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Example: the missing file D:\Apps\Tool\tool.exe has root D:\ and relative part
    /// Apps\Tool\tool.exe, so every ready fixed drive is tried, giving paths such as
    /// C:\Apps\Tool\tool.exe.
    /// </summary>
    private static void AddDriveSwapCandidates(ISet<string> candidates, string missingPath, string expectedFileName)
    {
        try
        {
            var root = Path.GetPathRoot(missingPath);
            if (string.IsNullOrWhiteSpace(root)) return;
            var relative = missingPath[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // A drive that is not ready, or that throws while being queried, is skipped
                    // without stopping the loop over the other drives.
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                    var replacement = Path.Combine(drive.RootDirectory.FullName, relative);
                    AddCandidate(candidates, replacement, expectedFileName);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// App Paths keeps one subkey per file name, and its default value (GetValue(null)) holds the
    /// registered path. Both views of each allowed hive are checked.
    /// </summary>
    private static void AddAppPathCandidates(ISet<string> candidates, string expectedFileName, RegistryHive[] hives)
    {
        foreach (var hive in hives)
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey($@"{AppPathsRoot}\{expectedFileName}", writable: false);
                if (key?.GetValue(null) is string raw)
                {
                    var path = ExtractExecutablePath(Environment.ExpandEnvironmentVariables(raw.Trim()));
                    AddCandidate(candidates, path, expectedFileName);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Every installed application in each allowed hive and view is scanned. Registry errors on one
    /// subkey only skip that subkey.
    /// </summary>
    private static void AddUninstallCandidates(ISet<string> candidates, string expectedFileName, RegistryHive[] hives)
    {
        foreach (var hive in hives)
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var root = baseKey.OpenSubKey(UninstallRoot, writable: false);
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    try
                    {
                        using var app = root.OpenSubKey(name, writable: false);
                        if (app is null) continue;
                        if (app.GetValue("DisplayIcon") is string icon)
                        {
                            // DisplayIcon often looks like "C:\App\tool.exe,0".
                            // ExtractExecutablePath cuts it after ".exe", which drops the icon
                            // index.
                            var path = ExtractExecutablePath(Environment.ExpandEnvironmentVariables(icon.Trim()));
                            AddCandidate(candidates, path, expectedFileName);
                        }
                        if (app.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                            AddCandidate(candidates, Path.Combine(Environment.ExpandEnvironmentVariables(location.Trim().Trim('"')), expectedFileName), expectedFileName);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    private static void AddCandidate(ISet<string> candidates, string? candidate, string expectedFileName)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return;
        try
        {
            // GetFullPath normalizes relative segments. It can throw on malformed input, and such
            // candidates are silently dropped.
            var fullPath = Path.GetFullPath(candidate.Trim().Trim('"'));
            if (File.Exists(fullPath) && string.Equals(Path.GetFileName(fullPath), expectedFileName, StringComparison.OrdinalIgnoreCase))
                candidates.Add(fullPath);
        }
        catch { }
    }

    /// <summary>
    /// Example: "\"C:\Old\a.exe\" /min" becomes "\"D:\New\a.exe\" /min", and the unquoted
    /// "C:\Old\a.exe /min" gives the same result. A command with no ".exe" is replaced entirely by
    /// the quoted new path.
    /// </summary>
    private static string ReplaceExecutablePath(string command, string newExecutablePath)
    {
        var trimmed = command.Trim();
        var quotedNew = $"\"{newExecutablePath}\"";
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // end > 1 requires a non-empty quoted section. A command starting with "" falls
            // through to the ".exe" search.
            if (end > 1) return quotedNew + trimmed[(end + 1)..];
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The first ".exe" occurrence marks the end of the executable, and everything after it is
        // kept as arguments.
        if (exeIndex >= 0) return quotedNew + trimmed[(exeIndex + 4)..];
        return quotedNew;
    }

    /// <summary>
    /// Example: "C:\Tools\tool.exe -x" yields C:\Tools\tool.exe. An unquoted command without ".exe"
    /// yields null, which callers treat as unresolved.
    /// </summary>
    private static string? ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            if (end > 1) return trimmed[1..end];
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIndex < 0 ? null : trimmed[..(exeIndex + 4)].Trim().Trim('"');
    }
}
