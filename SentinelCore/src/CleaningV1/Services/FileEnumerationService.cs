/*
 * Walks each root directory depth-first and lazily yields a FileEntry for every readable file,
 * skipping the directories that the protection policy lists for enumeration. EnumerateAsync drives
 * the walk and TryBuildFileEntry turns each file into an entry. IsSkipped compares paths only
 * after NormalizePath has made them absolute. Totals for files, directories, bytes and errors
 * accumulate across all roots and go to the optional progress sink, throttled during the walk and
 * once more at the end.
 */
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

public sealed class FileEnumerationService : IFileEnumerationService
{
    private readonly ISystemProtectionPolicy _protectionPolicy;

    public FileEnumerationService(ISystemProtectionPolicy protectionPolicy)
    {
        _protectionPolicy = protectionPolicy;
    }

    public async IAsyncEnumerable<FileEntry> EnumerateAsync(
        IReadOnlyList<string> rootPaths,
        DeepScanOptions options,
        IProgress<DeepScanProgress>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Skipped roots are normalized once up front, so IsSkipped only compares strings; any
        // entry that normalizes to an empty string is dropped.
        var skippedRoots = _protectionPolicy.GetSkippedDuringEnumeration()
            .Select(NormalizePath)
            .Where(p => p.Length > 0)
            .ToList();

        long filesFound = 0;
        long directoriesScanned = 0;
        long bytesScanned = 0;
        int errors = 0;
        var lastReport = DateTime.UtcNow;

        foreach (var rootPath in rootPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Parcours itératif en pile (évite la récursion profonde et permet d'ignorer
            // un dossier sans l'avoir intégralement exploré).
            var pendingDirectories = new Stack<string>();
            pendingDirectories.Push(rootPath);

            while (pendingDirectories.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var currentDirectory = pendingDirectories.Pop();

                // This catches a root path that is itself skipped, because child directories are
                // already filtered before being pushed.
                if (IsSkipped(currentDirectory, skippedRoots))
                {
                    continue;
                }

                // Stays null when the directory is missing, is an unfollowed reparse point, or its
                // listing throws, and each case moves on to the next directory; only a thrown
                // exception increments errors.
                List<FileSystemInfo>? entries = null;
                try
                {
                    var dirInfo = new DirectoryInfo(currentDirectory);
                    if (!dirInfo.Exists)
                    {
                        continue;
                    }

                    if (dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) && !options.FollowReparsePoints)
                    {
                        continue;
                    }

                    entries = dirInfo.EnumerateFileSystemInfos().ToList();
                }
                catch (UnauthorizedAccessException) { errors++; }
                catch (System.Security.SecurityException) { errors++; }
                catch (DirectoryNotFoundException) { errors++; }
                catch (IOException) { errors++; }

                if (entries is null)
                {
                    continue;
                }

                directoriesScanned++;

                foreach (var entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (entry is DirectoryInfo childDir)
                    {
                        if (IsSkipped(childDir.FullName, skippedRoots))
                        {
                            continue;
                        }

                        // Because of stack order the last child pushed is visited first, so
                        // directories are explored depth-first in reverse listing order.
                        pendingDirectories.Push(childDir.FullName);
                        continue;
                    }

                    if (entry is not FileInfo file)
                    {
                        continue;
                    }

                    // Returns null for unfollowed reparse files and for files whose properties
                    // cannot be read; only the latter increment errors, through the ref argument.
                    var fileEntry = TryBuildFileEntry(file, options, ref errors);
                    if (fileEntry is null)
                    {
                        continue;
                    }

                    filesFound++;
                    bytesScanned += fileEntry.SizeBytes;

                    // Every 500th yielded file gives control back to the caller, and a report is
                    // sent at that mark only if more than 200 ms have passed since the last one.
                    // For example, 500 files found in 50 ms give no report, and the next chance is
                    // at file 1000.
                    if (filesFound % 500 == 0)
                    {
                        // Cède le contrôle pour rester réactif (UI via marshalling externe).
                        await Task.Yield();

                        if (progress is not null && (DateTime.UtcNow - lastReport).TotalMilliseconds > 200)
                        {
                            lastReport = DateTime.UtcNow;
                            progress.Report(new DeepScanProgress
                            {
                                CurrentPhase = "Énumération",
                                FilesScanned = filesFound,
                                DirectoriesScanned = directoriesScanned,
                                BytesScanned = bytesScanned,
                                CurrentPath = fileEntry.FullPath,
                                ErrorsEncountered = errors
                            });
                        }
                    }

                    yield return fileEntry;
                }
            }
        }

        // The closing report comes only after all roots have been walked without cancellation, and
        // it ignores the throttle; CurrentPath is null because no file is current.
        progress?.Report(new DeepScanProgress
        {
            CurrentPhase = "Énumération terminée",
            FilesScanned = filesFound,
            DirectoriesScanned = directoriesScanned,
            BytesScanned = bytesScanned,
            CurrentPath = null,
            ErrorsEncountered = errors
        });
    }

    /// <summary>
    /// Reading Attributes, Length or the timestamps can fail on disk access, so all of them sit
    /// inside the try. The extension loses its dot and is lowercased, so "Report.TXT" gives "txt"
    /// and a name with no extension gives an empty string.
    /// </summary>
    private static FileEntry? TryBuildFileEntry(FileInfo file, DeepScanOptions options, ref int errors)
    {
        try
        {
            var isReparse = file.Attributes.HasFlag(FileAttributes.ReparsePoint);
            if (isReparse && !options.FollowReparsePoints)
            {
                return null;
            }

            return new FileEntry
            {
                FullPath = file.FullName,
                SizeBytes = file.Length,
                LastWriteTimeUtc = file.LastWriteTimeUtc,
                CreationTimeUtc = file.CreationTimeUtc,
                IsReparsePoint = isReparse,
                ExtensionLower = file.Extension.TrimStart('.').ToLowerInvariant()
            };
        }
        catch (FileNotFoundException) { errors++; return null; }
        catch (UnauthorizedAccessException) { errors++; return null; }
        catch (IOException) { errors++; return null; }
    }

    /// <summary>
    /// A path is skipped when it equals a skipped root or lies beneath it, ignoring case. The
    /// separator is appended before the prefix test, so "C:\Data" matches "C:\Data\x" but not
    /// "C:\DataOld". An empty normalized path is never skipped.
    /// </summary>
    private static bool IsSkipped(string path, List<string> skippedRoots)
    {
        var normalized = NormalizePath(path);
        if (normalized.Length == 0)
        {
            return false;
        }

        foreach (var skipped in skippedRoots)
        {
            if (normalized.Equals(skipped, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var withSeparator = skipped.EndsWith(Path.DirectorySeparatorChar)
                ? skipped
                : skipped + Path.DirectorySeparatorChar;

            if (normalized.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Makes a path absolute and strips trailing separators, so "C:\Temp\" and "C:\Temp" compare
    /// equal. If GetFullPath throws, for example on invalid characters, the raw path is only
    /// trimmed.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
