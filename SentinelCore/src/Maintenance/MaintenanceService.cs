/*
 * Scans and empties a fixed set of maintenance targets: the user and Windows temporary folders, an
 * application cache folder and the Windows recycle bin. GetDefinitions builds the target list from
 * the injected MaintenanceLocationSet. Analyze sizes each target. Clean reruns that analysis,
 * skips targets whose snapshot cannot be cleaned, empties the recycle bin through shell32, and
 * deletes folder contents entry by entry once IsAllowedRoot accepts each root. CleanOlderThan and
 * AnalyzeOlderThan share WalkAged, which removes or only counts files and emptied folders older
 * than a cut-off, accumulating into an AgedTally. Most per-entry failures are recorded as errors
 * rather than thrown, while cancellation propagates as OperationCanceledException.
 */
using System.Runtime.InteropServices;

namespace Sentinel.Core.Maintenance;

public sealed class MaintenanceService
{
    /// <summary>
    /// Flags combined for SHEmptyRecycleBin so emptying runs with no confirmation dialog, progress
    /// window or sound.
    /// </summary>
    private const uint SherbNoConfirmation = 0x00000001;
    private const uint SherbNoProgressUi = 0x00000002;
    private const uint SherbNoSound = 0x00000004;

    /// <summary>
    /// Every target definition and the IsAllowedRoot policy are read from this set on each call, so
    /// the roots walked and the roots allowed come from the same paths.
    /// </summary>
    private readonly MaintenanceLocationSet _locations;

    public MaintenanceService()
        : this(MaintenanceLocationSet.CreateDefault())
    {
    }

    /// <summary>
    /// Takes the location set as given; no null check is made here.
    /// </summary>
    internal MaintenanceService(MaintenanceLocationSet locations)
    {
        _locations = locations;
    }

    /// <summary>
    /// Builds one snapshot per definition, in GetDefinitions order. Folder targets are walked
    /// recursively, so the cost grows with their content. The timestamp is local time.
    /// </summary>
    public MaintenanceScanResult Analyze(CancellationToken cancellationToken = default)
    {
        var targets = GetDefinitions()
            .Select(definition => AnalyzeTarget(definition, cancellationToken))
            .ToArray();

        return new MaintenanceScanResult(DateTime.Now, targets);
    }

    /// <summary>
    /// Empties the selected categories completely, whatever the file age. Duplicates are dropped,
    /// and an empty selection returns a zero result without scanning. A fresh Analyze call then
    /// decides which targets may be touched. Folder counts come from actual deletions, while
    /// recycle bin counts are the values measured before emptying.
    /// </summary>
    public MaintenanceCleanResult Clean(
        IEnumerable<MaintenanceCategory> categories,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);

        var selected = categories.Distinct().ToArray();
        var errors = new List<MaintenanceCleanError>();
        var deletedFiles = 0;
        var deletedDirectories = 0;
        var reclaimedBytes = 0L;

        if (selected.Length == 0)
        {
            return new MaintenanceCleanResult(DateTime.Now, 0, 0, 0, Array.Empty<MaintenanceCleanError>());
        }

        // Keyed by category; ToDictionary would throw on a duplicate key, and GetDefinitions
        // yields one definition per category.
        var definitions = GetDefinitions().ToDictionary(definition => definition.Category);
        // Full scan before any deletion: its CanClean flag gates each category, and the recycle
        // bin totals reported below come from it.
        var analysis = Analyze(cancellationToken);

        foreach (var category in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A category value with no definition, such as an undefined enum value, is reported
            // instead of cleaned.
            if (!definitions.TryGetValue(category, out var definition))
            {
                errors.Add(new MaintenanceCleanError(
                    category.ToString(),
                    "Catégorie de maintenance non prise en charge.",
                    MaintenanceCleanErrorKind.Other));
                continue;
            }

            // Every definition has a snapshot built from the same GetDefinitions list, so Single
            // finds exactly one here.
            var targetSnapshot = analysis.Targets.Single(item => item.Category == category);
            // False when the location was unresolved or the recycle bin query failed; the whole
            // target is then skipped.
            if (!targetSnapshot.CanClean)
            {
                errors.Add(new MaintenanceCleanError(
                    targetSnapshot.Location,
                    "Nettoyage bloqué : l'analyse de cet emplacement est indisponible ou partielle.",
                    MaintenanceCleanErrorKind.Other));
                continue;
            }

            // The recycle bin has no roots; a null root path makes the shell empty the bins of all
            // drives in one call.
            if (category == MaintenanceCategory.RecycleBin)
            {
                var result = SHEmptyRecycleBin(
                    IntPtr.Zero,
                    null,
                    SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);

                // A nonzero HRESULT is a failure, and nothing is added to the totals.
                if (result != 0)
                {
                    errors.Add(new MaintenanceCleanError(
                        targetSnapshot.Location,
                        $"Windows n'a pas pu vider la corbeille " +
                        $"(HRESULT=0x{result:X8}).",
                        MaintenanceCleanErrorKind.Other));
                }
                else
                {
                    // The shell call returns no counts, so the figures from the earlier analysis
                    // are reported as removed.
                    deletedFiles += targetSnapshot.FileCount;
                    deletedDirectories += targetSnapshot.DirectoryCount;
                    reclaimedBytes += targetSnapshot.ReclaimableBytes;
                }

                continue;
            }

            foreach (var root in definition.Roots)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A root must equal its category's configured path and must not be a drive root;
                // any other root is recorded and skipped.
                if (!IsAllowedRoot(category, root))
                {
                    errors.Add(new MaintenanceCleanError(
                        root,
                        "Nettoyage bloqué par la politique de sécurité.",
                        MaintenanceCleanErrorKind.Other));
                    continue;
                }

                // Deletes the entries under the root but keeps the root folder. The counters are
                // passed by ref, so they accumulate across roots and categories.
                DeleteRootContents(
                    root,
                    cancellationToken,
                    errors,
                    ref deletedFiles,
                    ref deletedDirectories,
                    ref reclaimedBytes);
            }
        }

        return new MaintenanceCleanResult(
            DateTime.Now,
            deletedFiles,
            deletedDirectories,
            reclaimedBytes,
            errors.ToArray());
    }

    /// <summary>
    /// Scheduled cleaning: removes from the selected targets only the files last written before
    /// nowUtc - age, and the folders left empty that were older too. Newer files are kept and
    /// counted. The recycle bin has no aged form and is left alone.
    /// </summary>
    public MaintenanceAgedCleanResult CleanOlderThan(
        IReadOnlyCollection<MaintenanceCategory> categories,
        TimeSpan age,
        DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);

        // One tally with deletion on serves every selected category, so totals and errors cover
        // the whole run. Example: with an age of 7 days, a file last written 10 days before nowUtc
        // is removed, and one written 2 days before is kept and counted in KeptRecent.
        var tally = new AgedTally(nowUtc - age, true, cancellationToken);
        foreach (var definition in AgedDefinitions(categories))
        {
            // Unresolved definitions have no roots, so this error is their only trace. The recycle
            // bin definition has neither a reason nor roots and adds nothing.
            if (definition.UnavailableReason is { } reason)
            {
                tally.Errors.Add(new MaintenanceCleanError(definition.DisplayLocation, reason));
            }

            foreach (var root in definition.Roots)
            {
                // Same policy as in Clean, but classified here as PathProtected.
                if (!IsAllowedRoot(definition.Category, root))
                {
                    tally.Errors.Add(new MaintenanceCleanError(
                        root,
                        "Nettoyage bloqué par la politique de sécurité.",
                        MaintenanceCleanErrorKind.PathProtected));
                }
                else if (Directory.Exists(root))
                {
                    // Missing roots are skipped silently. The walk's result is ignored, so the
                    // root folder itself is never deleted, only what lies beneath it.
                    WalkAged(root, tally);
                }
            }
        }

        // Built only to read ExpectedSkipCount and HardErrorCount for the gathered errors; the
        // aged result carries counts, not the error list.
        var outcome = new MaintenanceCleanResult(DateTime.Now, tally.Files, tally.Directories, tally.Bytes, tally.Errors);
        return new MaintenanceAgedCleanResult(
            tally.Files,
            tally.Directories,
            tally.Bytes,
            tally.KeptRecent,
            outcome.ExpectedSkipCount,
            outcome.HardErrorCount);
    }

    /// <summary>
    /// What <see cref="CleanOlderThan"/> would remove with the same arguments, without touching
    /// anything.
    /// </summary>
    public MaintenanceAgedScanResult AnalyzeOlderThan(
        IEnumerable<MaintenanceCategory> categories,
        TimeSpan age,
        DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);

        var kept = 0;
        var targets = new List<MaintenanceTargetSnapshot>();
        foreach (var definition in AgedDefinitions(categories))
        {
            // A fresh tally with deletion off for each category, so each snapshot holds only its
            // own totals. KeptRecent is summed across categories into kept.
            var tally = new AgedTally(nowUtc - age, false, cancellationToken);
            foreach (var root in definition.Roots.Where(Directory.Exists))
            {
                WalkAged(root, tally);
            }

            kept += tally.KeptRecent;
            // An unresolved location reports only its reason; otherwise walk failures are
            // converted into scan errors.
            var errors = definition.UnavailableReason is { } reason
                ? new[] { new MaintenanceScanError(definition.DisplayLocation, reason) }
                : tally.Errors.Select(error => new MaintenanceScanError(error.Location, error.Error)).ToArray();
            targets.Add(new MaintenanceTargetSnapshot(
                definition.Category,
                definition.DisplayName,
                definition.DisplayLocation,
                tally.Bytes,
                tally.Files,
                tally.Directories,
                definition.UnavailableReason is null,
                errors));
        }

        return new MaintenanceAgedScanResult(DateTime.Now, targets, kept);
    }

    /// <summary>
    /// Keeps GetDefinitions order and ignores duplicates in the input. Categories without a
    /// definition are dropped silently, whereas Clean reports them.
    /// </summary>
    private IEnumerable<TargetDefinition> AgedDefinitions(IEnumerable<MaintenanceCategory> categories)
    {
        var selected = categories.ToHashSet();
        return GetDefinitions().Where(definition => selected.Contains(definition.Category));
    }

    /// <summary>
    /// Walks one folder: files older than the cut-off are counted, and deleted when cleaning;
    /// newer ones are kept. A subfolder goes once it is left empty, if it was older too. Reparse
    /// points are neither entered nor removed. Returns whether the folder is left empty.
    /// </summary>
    private static bool WalkAged(string directory, AgedTally tally)
    {
        string[] entries;
        try
        {
            // A folder that cannot be listed is recorded and reported as not empty, so its parent
            // folder is kept.
            entries = Directory.GetFileSystemEntries(directory);
        }
        catch (Exception exception)
        {
            tally.Errors.Add(new MaintenanceCleanError(directory, Describe(exception), ClassifyCleanError(exception)));
            return false;
        }

        // Stays true only if every entry was removed, or in preview mode would be.
        var empty = true;
        foreach (var entry in entries)
        {
            // Checked for every entry and excluded from the catch below, so a cancelled run stops
            // and keeps whatever was already removed.
            tally.Token.ThrowIfCancellationRequested();
            try
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Read before the walk, which changes it as entries go.
                    var written = Directory.GetLastWriteTimeUtc(entry);
                    // The short-circuit order matters. Reparse points are never walked. Any other
                    // subfolder is walked first, then kept if something remained inside or it was
                    // written on or after the cut-off. Example with a 7-day cut-off: a 30-day-old
                    // folder holding only a 10-day-old file is emptied and then removed.
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || !WalkAged(entry, tally) || written >= tally.CutoffUtc)
                    {
                        empty = false;
                        continue;
                    }

                    // Non-recursive delete, because the walk has already removed the contents.
                    if (tally.Delete)
                    {
                        Directory.Delete(entry, false);
                    }

                    // Counted in both modes, so the preview reports the folders cleaning would
                    // remove.
                    tally.Directories++;
                    continue;
                }

                var file = new FileInfo(entry);
                // A write time exactly at the cut-off counts as recent.
                if (file.LastWriteTimeUtc >= tally.CutoffUtc)
                {
                    tally.KeptRecent++;
                    empty = false;
                    continue;
                }

                // Length is read before deletion, since it can no longer be read afterwards.
                var length = file.Length;
                if (tally.Delete)
                {
                    file.Delete();
                }

                tally.Files++;
                tally.Bytes += length;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure keeps the parent folder. The error kind comes from the Win32 code
                // carried in the exception's HRESULT.
                empty = false;
                tally.Errors.Add(new MaintenanceCleanError(entry, Describe(exception), ClassifyCleanError(exception)));
            }
        }

        return empty;
    }

    /// <summary>
    /// Mutable accumulator passed by reference through WalkAged's recursion. The cut-off, the
    /// delete mode and the token are fixed at creation.
    /// </summary>
    private sealed class AgedTally(DateTime cutoffUtc, bool delete, CancellationToken token)
    {
        public readonly DateTime CutoffUtc = cutoffUtc;
        public readonly bool Delete = delete;
        public readonly CancellationToken Token = token;
        public readonly List<MaintenanceCleanError> Errors = new();
        public int Files;
        public int Directories;
        public int KeptRecent;
        public long Bytes;
    }

    /// <summary>
    /// Snapshots a folder target by summing everything under each existing root. An unresolved
    /// target gets an empty snapshot with CanClean false, and the recycle bin is queried from the
    /// shell.
    /// </summary>
    private MaintenanceTargetSnapshot AnalyzeTarget(
        TargetDefinition definition,
        CancellationToken cancellationToken)
    {
        if (definition.Category == MaintenanceCategory.RecycleBin)
        {
            return AnalyzeRecycleBin(definition);
        }

        var errors = new List<MaintenanceScanError>();
        var fileCount = 0;
        var directoryCount = 0;
        var bytes = 0L;

        if (!string.IsNullOrWhiteSpace(definition.UnavailableReason))
        {
            errors.Add(new MaintenanceScanError(
                definition.DisplayLocation,
                definition.UnavailableReason));
            return new MaintenanceTargetSnapshot(
                definition.Category,
                definition.DisplayName,
                definition.DisplayLocation,
                0,
                0,
                0,
                false,
                errors);
        }

        foreach (var root in definition.Roots)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A root that does not exist contributes nothing and is not an error.
            if (!Directory.Exists(root))
            {
                continue;
            }

            ScanDirectory(
                root,
                cancellationToken,
                errors,
                ref fileCount,
                ref directoryCount,
                ref bytes);
        }

        // CanClean stays true even when some entries could not be scanned; those failures are only
        // listed.
        return new MaintenanceTargetSnapshot(
            definition.Category,
            definition.DisplayName,
            definition.DisplayLocation,
            bytes,
            fileCount,
            directoryCount,
            true,
            errors.ToArray());
    }

    private static MaintenanceTargetSnapshot AnalyzeRecycleBin(TargetDefinition definition)
    {
        // The API reads Size to identify the structure, so it must hold the structure's marshaled
        // size before the call.
        var info = new ShQueryRecycleBinInfo
        {
            Size = (uint)Marshal.SizeOf<ShQueryRecycleBinInfo>()
        };

        // A null root path queries the bins of all drives together.
        var result = SHQueryRecycleBin(null, ref info);
        if (result != 0)
        {
            return new MaintenanceTargetSnapshot(
                MaintenanceCategory.RecycleBin,
                definition.DisplayName,
                definition.DisplayLocation,
                0,
                0,
                0,
                false,
                new[]
                {
                    new MaintenanceScanError(
                        definition.DisplayLocation,
                        $"Windows n'a pas pu interroger la corbeille " +
                        $"(HRESULT=0x{(uint)result:X8}).")
                });
        }

        // Negative values are clamped to zero, and the item count is capped to fit an int. The
        // shell reports items, not folders, so DirectoryCount is 0.
        var totalSize = Math.Max(0L, info.TotalSize);
        var itemCount = Math.Max(0L, info.ItemCount);
        var countForSnapshot = itemCount > int.MaxValue ? int.MaxValue : (int)itemCount;

        return new MaintenanceTargetSnapshot(
            MaintenanceCategory.RecycleBin,
            definition.DisplayName,
            definition.DisplayLocation,
            totalSize,
            countForSnapshot,
            0,
            true,
            Array.Empty<MaintenanceScanError>());
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, so deep trees do not grow the call stack.
    /// Every directory entry is counted, but reparse points are not entered, so content they link
    /// to is not added. A folder that cannot be listed or an entry that cannot be read is recorded,
    /// and the walk goes on.
    /// </summary>
    private static void ScanDirectory(
        string root,
        CancellationToken cancellationToken,
        ICollection<MaintenanceScanError> errors,
        ref int fileCount,
        ref int directoryCount,
        ref long bytes)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var current = pending.Pop();
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(current);
            }
            catch (Exception exception)
            {
                errors.Add(new MaintenanceScanError(current, Describe(exception)));
                continue;
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var attributes = File.GetAttributes(entry);
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;

                    if (isDirectory)
                    {
                        directoryCount++;
                        if ((attributes & FileAttributes.ReparsePoint) == 0)
                        {
                            pending.Push(entry);
                        }

                        continue;
                    }

                    var file = new FileInfo(entry);
                    // Overflow throws here and is recorded as an error for this entry, like any
                    // other failure.
                    bytes = checked(bytes + Math.Max(0L, file.Length));
                    fileCount++;
                }
                catch (Exception exception)
                {
                    errors.Add(new MaintenanceScanError(entry, Describe(exception)));
                }
            }
        }
    }

    /// <summary>
    /// Removes everything under root but not root itself. Mutual recursion with DeleteEntry deletes
    /// the tree bottom-up.
    /// </summary>
    private static void DeleteRootContents(
        string root,
        CancellationToken cancellationToken,
        ICollection<MaintenanceCleanError> errors,
        ref int deletedFiles,
        ref int deletedDirectories,
        ref long reclaimedBytes)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        string[] entries;
        try
        {
            entries = Directory.GetFileSystemEntries(root);
        }
        catch (Exception exception)
        {
            // Listing failures are always classified as Other, while per-entry failures are
            // classified by their error code.
            errors.Add(new MaintenanceCleanError(
                root,
                Describe(exception),
                MaintenanceCleanErrorKind.Other));
            return;
        }

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DeleteEntry(entry, cancellationToken, errors, ref deletedFiles, ref deletedDirectories, ref reclaimedBytes);
        }
    }

    private static void DeleteEntry(
        string path,
        CancellationToken cancellationToken,
        ICollection<MaintenanceCleanError> errors,
        ref int deletedFiles,
        ref int deletedDirectories,
        ref long reclaimedBytes)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var attributes = File.GetAttributes(path);
            var isDirectory = (attributes & FileAttributes.Directory) != 0;

            if (!isDirectory)
            {
                // If the size cannot be read, the file is still deleted and counted with a length
                // of 0.
                long length = 0;
                try
                {
                    length = Math.Max(0L, new FileInfo(path).Length);
                }
                catch
                {
                    // La suppression reste prioritaire sur la comptabilité taille/fichier.
                }

                File.Delete(path);
                // The counters advance only after the delete succeeds.
                deletedFiles++;
                reclaimedBytes = checked(reclaimedBytes + length);
                return;
            }

            // A reparse point is not entered, so the content it points to is not deleted; only the
            // link entry is removed below.
            if ((attributes & FileAttributes.ReparsePoint) == 0)
            {
                DeleteRootContents(path, cancellationToken, errors, ref deletedFiles, ref deletedDirectories, ref reclaimedBytes);
            }

            // Non-recursive: if anything inside could not be removed, this throws, the folder is
            // kept and the failure is recorded.
            Directory.Delete(path, false);
            deletedDirectories++;
        }
        catch (Exception exception)
        {
            errors.Add(new MaintenanceCleanError(
                path,
                Describe(exception),
                ClassifyCleanError(exception)));
        }
    }

    /// <summary>
    /// Rebuilt on each call from the location set. Analyze, Clean and the aged methods rely on one
    /// definition per category, in this order.
    /// </summary>
    private IReadOnlyList<TargetDefinition> GetDefinitions()
    {
        return new[]
        {
            CreateDefinition(
                MaintenanceCategory.UserTemporaryFiles,
                "Fichiers temporaires utilisateur",
                new[]
                {
                    _locations.UserTemporaryPath
                }),
            CreateDefinition(
                MaintenanceCategory.WindowsTemporaryFiles,
                "Fichiers temporaires Windows",
                new[]
                {
                    _locations.WindowsTemporaryPath
                }),
            CreateDefinition(
                MaintenanceCategory.SentinelCache,
                "Cache Sentinel",
                new[]
                {
                    _locations.SentinelCachePath
                }),
            new TargetDefinition(
                MaintenanceCategory.RecycleBin,
                "Corbeille",
                "Corbeille Windows · tous les lecteurs",
                Array.Empty<string>())
        };
    }

    /// <summary>
    /// Drops blank paths, resolves the rest to full paths and removes case-insensitive duplicates.
    /// With no root left, the definition gets an unavailable reason and a fallback display
    /// location, so analysis marks it as not cleanable.
    /// </summary>
    private static TargetDefinition CreateDefinition(
        MaintenanceCategory category,
        string displayName,
        IReadOnlyList<string> candidateRoots)
    {
        var roots = candidateRoots
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new TargetDefinition(
            category,
            displayName,
            roots.Length == 0 ? "Emplacement indisponible" : string.Join(" · ", roots),
            roots,
            roots.Length == 0 ? "Emplacement non résolu." : null);
    }

    /// <summary>
    /// Allows a root only if it is not a drive root and, after normalization, equals the configured
    /// path for its category. Example: C:\Temp\ and c:\temp differ only in case and the final
    /// separator, so they match. C:\ normalizes to C: and is refused as a drive root. Any exception
    /// during normalization refuses the root.
    /// </summary>
    private bool IsAllowedRoot(MaintenanceCategory category, string root)
    {
        string normalizedRoot;
        try
        {
            normalizedRoot = Normalize(root);
            var systemRoot = Path.GetPathRoot(normalizedRoot);

            if (string.IsNullOrWhiteSpace(systemRoot) ||
                normalizedRoot.Equals(Normalize(systemRoot), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        // The recycle bin and any other category map to null and are refused.
        var allowedRoot = category switch
        {
            MaintenanceCategory.UserTemporaryFiles => _locations.UserTemporaryPath,
            MaintenanceCategory.WindowsTemporaryFiles => _locations.WindowsTemporaryPath,
            MaintenanceCategory.SentinelCache => _locations.SentinelCachePath,
            _ => null
        };

        return !string.IsNullOrWhiteSpace(allowedRoot) &&
            normalizedRoot.Equals(Normalize(allowedRoot), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Full path without trailing separators, so paths that differ only by a final slash compare
    /// equal.
    /// </summary>
    private static string Normalize(string path)
    {
        return Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// For an HRESULT built from a Win32 error, the low 16 bits hold that error code: 5 is access
    /// denied, 32 a sharing violation, 33 a lock violation and 145 a directory that is not empty.
    /// </summary>
    private static MaintenanceCleanErrorKind ClassifyCleanError(Exception exception)
    {
        var baseException = exception.GetBaseException();
        var winError = baseException.HResult & 0xFFFF;

        return winError switch
        {
            5 => MaintenanceCleanErrorKind.AccessDenied,
            32 or 33 => MaintenanceCleanErrorKind.InUse,
            145 => MaintenanceCleanErrorKind.DirectoryNotEmpty,
            _ => MaintenanceCleanErrorKind.Other
        };
    }

    /// <summary>
    /// Type name plus message of the innermost exception, used as the text of every recorded
    /// failure.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var baseException = exception.GetBaseException();
        return $"{baseException.GetType().Name}: {baseException.Message}";
    }

    private sealed record TargetDefinition(
        MaintenanceCategory Category,
        string DisplayName,
        string DisplayLocation,
        IReadOnlyList<string> Roots,
        string? UnavailableReason = null);

    /// <summary>
    /// Mirrors the shell's SHQUERYRBINFO structure; field order and sizes must match for the call
    /// to fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShQueryRecycleBinInfo
    {
        public uint Size;
        public long TotalSize;
        public long ItemCount;
    }

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(
        string? rootPath,
        ref ShQueryRecycleBinInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(
        IntPtr hwnd,
        string? rootPath,
        uint flags);
}

/// <summary>
/// Configured locations for every target; the three folder paths also act as the allow-list in
/// IsAllowedRoot.
/// </summary>
internal sealed record MaintenanceLocationSet(
    string UserTemporaryPath,
    string WindowsTemporaryPath,
    string SentinelCachePath,
    IReadOnlyList<string> RecycleBinPaths)
{
    /// <summary>
    /// Resolves the current user's temp folder, the Windows Temp folder and a fixed cache folder
    /// under local application data, plus one recycle bin folder per fixed drive for the user's
    /// SID.
    /// </summary>
    public static MaintenanceLocationSet CreateDefault()
    {
        var userTemporaryPath = Path.GetTempPath();
        var windowsTemporaryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Temp");
        var sentinelCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo",
            "Sentinel",
            "Cache");

        // If the SID cannot be read, the recycle bin path list is left empty instead of the call
        // failing.
        string? sid = null;
        try
        {
            sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        }
        catch
        {
            // La corbeille reste disponible sous son chemin natif.
        }

        // For each fixed drive, joins the drive root with $Recycle.Bin and the SID; removable and
        // network drives are left out.
        var recycleBinPaths = string.IsNullOrWhiteSpace(sid)
            ? Array.Empty<string>()
            : DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Fixed)
                .Select(drive => Path.Combine(
                    drive.RootDirectory.FullName,
                    "$Recycle.Bin",
                    sid))
                .ToArray();

        return new MaintenanceLocationSet(
            userTemporaryPath,
            windowsTemporaryPath,
            sentinelCachePath,
            recycleBinPaths);
    }
}
