/*
 * Removes Windows startup entries, either Run/RunOnce registry values or Startup folder shortcuts,
 * after re-checking that each still matches what was scanned. RemoveEntries drops duplicate Ids,
 * and RemoveSingle refuses protected items and dispatches by source. Each removal path captures
 * the state it will change, including any matching StartupApproved value, and then deletes or
 * quarantines the entry. On failure, a restore helper puts back only the steps already done, and
 * the error is reported as a result status with a French message.
 */
using Microsoft.Win32;
using System.IO;

namespace Sentinel.Core.Startup;

public sealed class StartupRemovalService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string StartupApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>
    /// Keeps the first item of each Id (ordinal, case-sensitive), in order of first appearance:
    /// items A, B and A2 sharing A's Id give results for A and B only. ToArray runs every removal
    /// before the batch is built.
    /// </summary>
    public StartupRemovalBatchResult RemoveEntries(IEnumerable<StartupItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var results = items
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .Select(RemoveSingle)
            .ToArray();

        return new StartupRemovalBatchResult(results);
    }

    private static StartupRemovalResult RemoveSingle(StartupItem item)
    {
        // Checked before the source dispatch, so a protected item is never touched whatever its
        // source.
        if (IsProtected(item))
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.Blocked, "entrée protégée par Sentinel");

        return item.Source switch
        {
            StartupItemSource.RegistryRun or StartupItemSource.RegistryRunOnce => RemoveRegistryEntry(item),
            StartupItemSource.StartupFolder => RemoveStartupFolderEntry(item),
            _ => new StartupRemovalResult(item.Name, StartupRemovalStatus.Unsupported, "source de démarrage non prise en charge")
        };
    }

    /// <summary>
    /// Deletes a Run or RunOnce value only when the live value still equals the scanned command and
    /// its executable is absent from disk; each failed check returns before any write.
    /// </summary>
    private static StartupRemovalResult RemoveRegistryEntry(StartupItem item)
    {
        if (item.Name.Equals("(valeur par défaut)", StringComparison.OrdinalIgnoreCase))
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.Unsupported, "valeur de registre par défaut non supprimée automatiquement");

        // A Location mentioning Registry32 selects the 32-bit view and the Run32 approval subkey.
        // For example, a CurrentUser RunOnce item opens RunOnce in the 32-bit HKCU view and uses
        // StartupApproved\Run32.
        var hive = item.Scope == StartupItemScope.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var view = item.Location.Contains("Registry32", StringComparison.OrdinalIgnoreCase) ? RegistryView.Registry32 : RegistryView.Registry64;
        var runPath = item.Source == StartupItemSource.RegistryRunOnce ? RunOnceKey : RunKey;
        var approvedPath = view == RegistryView.Registry32 ? $@"{StartupApprovedRoot}\Run32" : @$"{StartupApprovedRoot}\Run";

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            // Opened writable because the same handle later deletes the value and, on failure,
            // restores it; a missing key means the entry is already gone.
            using var runKey = baseKey.OpenSubKey(runPath, writable: true);
            if (runKey is null)
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.NotFound, "entrée déjà absente");

            // Read without expansion so the exact stored text is kept for a restore; expansion is
            // done separately for the comparison.
            var sourceValue = runKey.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (sourceValue is null)
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.NotFound, "entrée déjà absente");

            // Binary, numeric or multi-string values, and blank text, never count as a command
            // match.
            if (sourceValue is not string sourceText || string.IsNullOrWhiteSpace(sourceText))
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.SourceChanged, "commande de démarrage modifiée ou non textuelle");

            // The expanded, trimmed live text must equal the trimmed scanned command, ignoring
            // case. A stored %ProgramFiles%\App\a.exe therefore matches its expanded path, but not
            // that path with extra arguments.
            var currentCommand = Environment.ExpandEnvironmentVariables(sourceText.Trim());
            if (!string.Equals(currentCommand, item.Command.Trim(), StringComparison.OrdinalIgnoreCase))
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.SourceChanged, "commande modifiée depuis la dernière analyse");

            // Deletion goes ahead only when no executable path can be extracted, or the extracted
            // one no longer exists.
            var executablePath = ExtractExecutablePath(currentCommand);
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.SourceChanged, "l’exécutable existe de nouveau, aucune suppression");

            // Kinds and the approval value are captured before deleting so they can be written
            // back unchanged; approvedKind stays null when there is no approval value.
            var sourceKind = runKey.GetValueKind(item.Name);
            using var approvedKey = baseKey.OpenSubKey(approvedPath, writable: true);
            var approvedValue = approvedKey?.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            RegistryValueKind? approvedKind = approvedKey is not null && approvedValue is not null
                ? approvedKey.GetValueKind(item.Name)
                : null;
            // These flags record which deletions succeeded, so a restore reverts exactly those.
            var sourceDeleted = false;
            var approvedDeleted = false;

            try
            {
                // If the value vanished since the read, the throw reaches the generic catch with
                // sourceDeleted still false, so nothing is rewritten and the result is Failed.
                runKey.DeleteValue(item.Name, throwOnMissingValue: true);
                sourceDeleted = true;

                // Re-reading confirms the delete; the IOException sends control to the generic
                // catch, which writes the value back and reports Failed.
                if (runKey.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not null)
                    throw new IOException("la valeur Run/RunOnce existe encore après suppression");

                if (approvedKey is not null && approvedValue is not null)
                {
                    approvedKey.DeleteValue(item.Name, throwOnMissingValue: false);
                    approvedDeleted = true;
                }

                return new StartupRemovalResult(item.Name, StartupRemovalStatus.Removed, "entrée de démarrage Windows supprimée");
            }
            catch (UnauthorizedAccessException)
            {
                RestoreRegistryEntry(runKey, item.Name, sourceValue, sourceKind, sourceDeleted, approvedKey, approvedValue, approvedKind, approvedDeleted);
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.RequiresAdministrator, "droits administrateur requis");
            }
            catch (Exception ex)
            {
                RestoreRegistryEntry(runKey, item.Name, sourceValue, sourceKind, sourceDeleted, approvedKey, approvedValue, approvedKind, approvedDeleted);
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.Failed, "échec : " + ex.GetBaseException().Message);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.RequiresAdministrator, "droits administrateur requis");
        }
        catch (Exception ex)
        {
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.Failed, "échec : " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Writes back each value with its original kind, only for steps the flags mark as done; errors
    /// are swallowed so the caller still returns its failure status.
    /// </summary>
    private static void RestoreRegistryEntry(
        RegistryKey sourceKey,
        string valueName,
        object sourceValue,
        RegistryValueKind sourceKind,
        bool sourceDeleted,
        RegistryKey? approvedKey,
        object? approvedValue,
        RegistryValueKind? approvedKind,
        bool approvedDeleted)
    {
        try
        {
            if (sourceDeleted)
                sourceKey.SetValue(valueName, sourceValue, sourceKind);

            if (approvedDeleted && approvedKey is not null && approvedValue is not null && approvedKind is { } kind)
                approvedKey.SetValue(valueName, approvedValue, kind);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Treats Command as the shortcut file's path. The file must exist, sit directly in both the
    /// scope's Startup folder and the scanned Location, and end in .lnk or .url. It is then moved
    /// to a quarantine folder, and its StartupApproved\StartupFolder value is deleted.
    /// </summary>
    private static StartupRemovalResult RemoveStartupFolderEntry(StartupItem item)
    {
        try
        {
            var entryPath = Path.GetFullPath(item.Command.Trim());
            if (!File.Exists(entryPath))
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.NotFound, "entrée du dossier Démarrage déjà absente");

            var startupDirectory = item.Scope == StartupItemScope.CurrentUser
                ? Environment.GetFolderPath(Environment.SpecialFolder.Startup)
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

            var entryDirectory = Path.GetDirectoryName(entryPath)!;
            // Both comparisons must hold: the folder recorded at scan time and the scope's Startup
            // folder.
            if (string.IsNullOrWhiteSpace(startupDirectory) ||
                string.IsNullOrWhiteSpace(entryDirectory) ||
                !PathsEqual(startupDirectory, entryDirectory) ||
                !PathsEqual(item.Location, entryDirectory))
            {
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.SourceChanged, "emplacement du raccourci modifié depuis l’analyse");
            }

            var extension = Path.GetExtension(entryPath);
            if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".url", StringComparison.OrdinalIgnoreCase))
            {
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.Unsupported, "seuls les raccourcis .lnk/.url sont retirés automatiquement");
            }

            var hive = item.Scope == StartupItemScope.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            // Unlike registry entries, the StartupFolder approval value is always read in the
            // 64-bit view, keyed by the shortcut's file name.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var approvedKey = baseKey.OpenSubKey(StartupApprovedRoot + @"\StartupFolder", writable: true);
            var fileName = Path.GetFileName(entryPath);
            var approvedValue = approvedKey?.GetValue(fileName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            RegistryValueKind? approvedKind = approvedKey is not null && approvedValue is not null ? approvedKey.GetValueKind(fileName) : null;

            var localDataRoot = item.Scope == StartupItemScope.CurrentUser
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Each call gets a folder named by UTC time to the millisecond, under the local data
            // root for CurrentUser or the common data root otherwise.
            var quarantineDirectory = Path.Combine(localDataRoot, "EldeVo", "Sentinel", "StartupRemoved", DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff"));
            Directory.CreateDirectory(quarantineDirectory);
            var quarantinePath = Path.Combine(quarantineDirectory, Path.GetFileName(entryPath));
            var moved = false;
            var approvedDeleted = false;

            try
            {
                File.Move(entryPath, quarantinePath);
                moved = true;

                if (approvedKey is not null && approvedValue is not null)
                {
                    approvedKey.DeleteValue(fileName, throwOnMissingValue: false);
                    approvedDeleted = true;
                }

                return new StartupRemovalResult(item.Name, StartupRemovalStatus.Removed, "raccourci retiré du dossier Démarrage et conservé en quarantaine Sentinel");
            }
            catch (UnauthorizedAccessException)
            {
                RestoreStartupFolderEntry(entryPath, quarantinePath, moved, approvedKey, fileName, approvedValue, approvedKind, approvedDeleted);
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.RequiresAdministrator, "droits administrateur requis");
            }
            catch (Exception ex)
            {
                RestoreStartupFolderEntry(entryPath, quarantinePath, moved, approvedKey, fileName, approvedValue, approvedKind, approvedDeleted);
                return new StartupRemovalResult(item.Name, StartupRemovalStatus.Failed, "échec : " + ex.GetBaseException().Message);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.RequiresAdministrator, "droits administrateur requis");
        }
        catch (Exception ex)
        {
            return new StartupRemovalResult(item.Name, StartupRemovalStatus.Failed, "échec : " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Moves the shortcut back only if it was moved, its quarantined copy still exists and the
    /// original path is free, so nothing is overwritten; it then restores a deleted approval value
    /// and swallows errors.
    /// </summary>
    private static void RestoreStartupFolderEntry(
        string sourcePath,
        string destinationPath,
        bool moved,
        RegistryKey? approvedKey,
        string valueName,
        object? approvedValue,
        RegistryValueKind? approvedKind,
        bool approvedDeleted)
    {
        try
        {
            if (moved && File.Exists(destinationPath) && !File.Exists(sourcePath))
                File.Move(destinationPath, sourcePath);

            if (approvedDeleted && approvedKey is not null && approvedValue is not null && approvedKind is { } kind)
                approvedKey.SetValue(valueName, approvedValue, kind);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An item is protected when any listed marker appears, ignoring case, in its joined name,
    /// publisher, executable path or command. It is also protected when its executable lies inside
    /// the Windows folder.
    /// </summary>
    private static bool IsProtected(StartupItem item)
    {
        var combined = string.Join(
            ' ',
            item.Name,
            item.Publisher ?? string.Empty,
            item.ExecutablePath ?? string.Empty,
            item.Command);

        if (new[] { "EldeVo Sentinel", "Windows Security", "SecurityHealth", "Microsoft Defender", "Windows Defender", "MsMpEng", "NisSrv", "Antimalware Service" }
            .Any(marker => combined.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(item.ExecutablePath))
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (IsPathInside(item.ExecutablePath, windows))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The appended separator stops sibling prefixes from matching: for C:\Windows, the path
    /// C:\WindowsApps\a.exe is compared with C:\Windows\ and is not inside. Invalid paths give
    /// false.
    /// </summary>
    private static bool IsPathInside(string path, string directory)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(directory))
            return false;

        try
        {
            var fullPath = Path.GetFullPath(path);
            var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares full paths ignoring case after trimming trailing separators, so C:\Startup\ equals
    /// c:\startup; a path that GetFullPath rejects gives false.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        try
        {
            var left = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var right = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A quoted command yields the text between the first two quotes: "C:\Apps\a.exe" /min gives
    /// C:\Apps\a.exe. Otherwise, including an empty or unclosed quote, the text up to the first
    /// .exe is taken, trimmed and stripped of quotes. Without .exe the result is null.
    /// </summary>
    private static string? ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            if (closingQuote > 1)
                return trimmed[1..closingQuote];
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex >= 0)
            return trimmed[..(exeIndex + 4)].Trim().Trim('"');

        return null;
    }
}
