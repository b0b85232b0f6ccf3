/*
 * Sorts individual scanned files into temporary, cache, log, backup and old-file cleanup
 * candidates. It also keeps per-folder statistics so it can report folders whose direct files are
 * all old. Evaluate applies an ordered rule chain to one file and returns the first match. The
 * risk classification service decides every candidate's risk and can veto it by returning null.
 * IngestForFolderAggregation may run concurrently as files stream in, and ResolveOldFolders reads
 * the shared aggregates afterwards.
 */
namespace Sentinel.Core.CleaningV1.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

public sealed class TempCacheAnalysisService : ITempCacheAnalysisService
{
    /// <summary>
    /// Stored without a leading dot because Evaluate adds the dot itself when quoting the
    /// extension; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> TempExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "tmp", "temp", "old", "dmp", "chk",
    };

    private static readonly HashSet<string> LogExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "log", "log1", "log2", "etl",
    };

    private readonly ISystemProtectionPolicy _protectionPolicy;
    private readonly IRiskClassificationService _riskClassificationService;
    private readonly List<string> _tempRoots;
    private readonly List<string> _safeCacheRoots;
    private readonly List<string> _downloadsRoots;
    /// <summary>
    /// Keyed by directory path, ignoring case; each value carries its own lock, so concurrent
    /// ingestion never needs a global lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, FolderAggregate> _folderAggregates = new(StringComparer.OrdinalIgnoreCase);

    public TempCacheAnalysisService(
        ISystemProtectionPolicy protectionPolicy,
        IRiskClassificationService riskClassificationService)
    {
        _protectionPolicy = protectionPolicy;
        _riskClassificationService = riskClassificationService;

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // GetTempPath ends with a separator, which is trimmed so that IsUnder's equality test can
        // also match the folder itself.
        _tempRoots = new List<string>
        {
            Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar),
            Path.Combine(localAppData, "Temp"),
        };

        _safeCacheRoots = new List<string>
        {
            Path.Combine(localAppData, "Microsoft", "Windows", "INetCache"),
            Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"),
            Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache"),
            Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache"),
            Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Cache"),
        };

        _downloadsRoots = new List<string>
        {
            Path.Combine(userProfile, "Downloads"),
        };
    }

    /// <summary>
    /// The first matching rule returns, so an old .tmp file under Downloads becomes TemporaryFiles
    /// by rule 2, never an old download. If the risk service rejects that match, null comes back
    /// and later rules are not tried. Rules 1 and 2 apply whatever IncludeTempAndCache says; only
    /// the cache rule reads that switch.
    /// </summary>
    public CleanupItem? Evaluate(FileEntry entry, DeepScanOptions options)
    {
        if (_protectionPolicy.IsHardProtected(entry.FullPath))
            return null;

        // 1. Known temp directories.
        if (IsUnder(entry.FullPath, _tempRoots))
            return Build(entry, ScanCategory.TemporaryFiles, "Situé dans un dossier temporaire connu (%TEMP%)", recoverable: true);

        // 2. Universally-temp extensions regardless of where they are.
        if (TempExtensions.Contains(entry.ExtensionLower))
            return Build(entry, ScanCategory.TemporaryFiles, $"Extension .{entry.ExtensionLower} typique d'un fichier temporaire", recoverable: true);

        // 3. Known app cache directories.
        if (options.IncludeTempAndCache && IsUnder(entry.FullPath, _safeCacheRoots))
            return Build(entry, ScanCategory.SafeCaches, "Cache applicatif régénéré automatiquement par l'application concernée", recoverable: true);

        // 3b. .bak — may or may not be a safe backup; flag for review rather than blind cleanup.
        if (string.Equals(entry.ExtensionLower, "bak", StringComparison.OrdinalIgnoreCase))
            return Build(entry, ScanCategory.OldFilesToReview, "Fichier de sauvegarde (.bak) hors zone temporaire reconnue — peut être une sauvegarde utile, à vérifier avant suppression", recoverable: false);

        // 4. Generic log extensions.
        if (LogExtensions.Contains(entry.ExtensionLower))
        {
            string reason;
            // Registry hive logs share the log extensions, so
            // RiskClassificationService.IsRegistryHiveLog picks them out and gives them a warning
            // reason instead of an age.
            if (RiskClassificationService.IsRegistryHiveLog(entry.FullPath))
            {
                reason = "Fichier lié à une ruche du registre Windows (profil utilisateur) — ne jamais supprimer sans certitude";
            }
            else
            {
                // Whole days since the last write, truncated, so a file written 10.9 days ago
                // reports 10.
                int daysOld = (int)(DateTime.UtcNow - entry.LastWriteTimeUtc).TotalDays;
                reason = $"Fichier journal (.{entry.ExtensionLower}), non modifié depuis {daysOld} jours";
            }

            // Logs are never recoverable, so they go to the recycle bin and are marked for review.
            return Build(entry, ScanCategory.NonCriticalLogs, reason, recoverable: false);
        }

        // 5. Old downloads — review only.
        if (options.IncludeOldFilesAndFolders && IsUnder(entry.FullPath, _downloadsRoots) && (DateTime.UtcNow - entry.LastWriteTimeUtc) > options.OldDownloadAgeThreshold)
        {
            // Reached only by downloads older than OldDownloadAgeThreshold, 90 days by default.
            int daysOld = (int)(DateTime.UtcNow - entry.LastWriteTimeUtc).TotalDays;
            return Build(entry, ScanCategory.OldDownloadsToReview, $"Dans Téléchargements, non modifié depuis {daysOld} jours", recoverable: false);
        }

        // 6. Old file (outside downloads) — review only.
        if (options.IncludeOldFilesAndFolders && (DateTime.UtcNow - entry.LastWriteTimeUtc) > options.OldFileAgeThreshold)
        {
            // Catches remaining files older than OldFileAgeThreshold, 180 days by default; a file
            // last written 200 days ago is reported with 200.
            int daysOld = (int)(DateTime.UtcNow - entry.LastWriteTimeUtc).TotalDays;
            return Build(entry, ScanCategory.OldFilesToReview, $"Non modifié depuis {daysOld} jours", recoverable: false);
        }

        return null;
    }

    /// <summary>
    /// Adds each file's size and write time to its parent directory's aggregate, so only direct
    /// children count and subfolder contents are ignored.
    /// </summary>
    public void IngestForFolderAggregation(FileEntry entry)
    {
        string? folder = Path.GetDirectoryName(entry.FullPath);
        if (string.IsNullOrEmpty(folder))
            return;
        // Checked on the folder, so files under protected roots never create an aggregate.
        if (_protectionPolicy.IsHardProtected(folder))
            return;

        // Under contention GetOrAdd may run the factory more than once, but every caller receives
        // the single stored aggregate for that key.
        FolderAggregate agg = _folderAggregates.GetOrAdd(folder, static _ => new FolderAggregate());
        // The lock keeps the maximum, the sum and the count consistent when several threads add
        // files from the same folder.
        lock (agg.Lock)
        {
            // Keeps the newest write time, so one recently touched file makes the whole folder
            // count as recent.
            if (entry.LastWriteTimeUtc > agg.MaxLastWriteUtc)
                agg.MaxLastWriteUtc = entry.LastWriteTimeUtc;
            agg.TotalDirectFileBytes += entry.SizeBytes;
            agg.FileCount++;
        }
    }

    /// <summary>
    /// Meant to run after ingestion has finished.
    /// </summary>
    public IReadOnlyList<CleanupItem> ResolveOldFolders(DeepScanOptions options)
    {
        if (!options.IncludeOldFilesAndFolders)
            return Array.Empty<CleanupItem>();

        var results = new List<CleanupItem>();
        DateTime now = DateTime.UtcNow;

        foreach (KeyValuePair<string, FolderAggregate> kvp in _folderAggregates)
        {
            string folderPath = kvp.Key;
            FolderAggregate agg = kvp.Value;

            if (agg.FileCount == 0)
                continue;

            // The folder must be strictly older: with the default of 270 days, a newest file
            // exactly 270 days old keeps the folder out.
            if ((now - agg.MaxLastWriteUtc) <= options.OldFolderAgeThreshold)
                continue;

            if (_protectionPolicy.IsHardProtected(folderPath))
                continue;

            int daysOld = (int)(now - agg.MaxLastWriteUtc).TotalDays;
            string reason = $"Aucun fichier direct modifié depuis {daysOld} jours ({agg.FileCount} fichier(s))";

            // A null risk from the service drops the folder.
            RiskLevel? risk = _riskClassificationService.Classify(ScanCategory.OldFoldersToReview, folderPath, reason);
            if (risk is null)
                continue;

            // SizeBytes counts only direct files, so a folder with nested content shows less than
            // its full size.
            results.Add(new CleanupItem
            {
                Id = $"oldfolder-{Guid.NewGuid():N}",
                Path = folderPath,
                Category = ScanCategory.OldFoldersToReview,
                SizeBytes = agg.TotalDirectFileBytes,
                LastModifiedUtc = agg.MaxLastWriteUtc,
                DetectionReason = reason,
                Risk = risk.Value,
                Recommendation = "Dossier ancien à examiner avant suppression éventuelle",
                CountsAsRecoverable = false,
                UseRecycleBin = true,
            });
        }

        return results;
    }

    /// <summary>
    /// The recoverable flag sets the recommendation text and CountsAsRecoverable, and recycle-bin
    /// use is its inverse. Recoverable temp and cache files are deleted directly, while review
    /// items go to the recycle bin.
    /// </summary>
    private CleanupItem? Build(FileEntry entry, ScanCategory category, string reason, bool recoverable)
    {
        RiskLevel? risk = _riskClassificationService.Classify(category, entry.FullPath, reason);
        if (risk is null)
            return null;

        // The Id joins the category name and a dashless GUID, for example TemporaryFiles followed
        // by 32 hex digits.
        return new CleanupItem
        {
            Id = $"{category}-{Guid.NewGuid():N}",
            Path = entry.FullPath,
            Category = category,
            SizeBytes = entry.SizeBytes,
            LastModifiedUtc = entry.LastWriteTimeUtc,
            DetectionReason = reason,
            Risk = risk.Value,
            Recommendation = recoverable ? "Peut être supprimé sans risque, régénéré automatiquement si nécessaire" : "À vérifier avant suppression",
            CountsAsRecoverable = recoverable,
            UseRecycleBin = !recoverable,
        };
    }

    /// <summary>
    /// Unlike SystemProtectionPolicy, this check does not normalize: path and roots are compared as
    /// given, ignoring case, and blank roots are skipped.
    /// </summary>
    private static bool IsUnder(string path, List<string> roots)
    {
        foreach (string root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;

            // With root C:\Users\A\Downloads, the path C:\Users\A\Downloads2\x does not match
            // because of the added separator.
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;

            if (path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                || path.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mutable per-folder totals, updated under Lock during ingestion.
    /// </summary>
    private sealed class FolderAggregate
    {
        public DateTime MaxLastWriteUtc;
        public long TotalDirectFileBytes;
        public int FileCount;
        public readonly object Lock = new();
    }
}
