/*
 * Finds folders that Windows upgrades leave on the system drive: Windows.old, $WINDOWS.~BT and
 * $WINDOWS.~WS. Each one found is reported as an Orange-risk cleanup item, sized by walking all of
 * its files. The work runs on a thread-pool task, checks cancellation between folders and between
 * files, and sends one progress update at the end. Size and timestamp reads swallow access and I/O
 * errors, so a folder is still reported when it can only be partly measured.
 */
namespace Sentinel.Core.CleaningV1.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

public sealed class WindowsLeftoversAnalysisService : IWindowsLeftoversAnalysisService
{
    public Task<IReadOnlyList<CleanupItem>> ScanAsync(
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The token given to Task.Run only stops a task that has not started; once running,
        // cancellation comes from ThrowIfCancellationRequested in the helpers, and the task ends
        // as canceled.
        return Task.Run(() =>
        {
            var results = new List<CleanupItem>();
            string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";

            // Windows.old is checked before the upgrade folders, so the results keep that order.
            TryAddWindowsOld(results, systemDrive, cancellationToken);
            TryAddUpgradeLeftovers(results, systemDrive, cancellationToken);

            // Progress is reported once, at the end, with 100 percent and no counters.
            progress?.Report(new DeepScanProgress
            {
                CurrentPhase = "Analyse des restes Windows terminée",
                PercentComplete = 100,
            });

            return (IReadOnlyList<CleanupItem>)results;
        }, cancellationToken);
    }

    private static void TryAddWindowsOld(List<CleanupItem> results, string systemDrive, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string windowsOldPath = Path.Combine(systemDrive, "Windows.old");
        if (!Directory.Exists(windowsOldPath))
            return;

        long totalSize = SafeDirectorySize(windowsOldPath, cancellationToken);
        DateTime lastWriteUtc = SafeGetLastWrite(windowsOldPath);

        // The risk is fixed at Orange without asking a risk service, and the recycle bin is not
        // used.
        results.Add(new CleanupItem
        {
            Id = $"winleftover-{Guid.NewGuid():N}",
            Path = windowsOldPath,
            Category = ScanCategory.WindowsLeftovers,
            SizeBytes = totalSize,
            LastModifiedUtc = lastWriteUtc,
            DetectionReason = "Ancienne installation Windows conservée après une mise à niveau",
            Risk = RiskLevel.Orange,
            Recommendation = "Nécessite une prise de propriété (takeown/icacls) ou l'outil Windows « Nettoyage de disque » / Storage Sense — une suppression récursive directe échouera généralement à cause des permissions posées par Windows sur ce dossier.",
            CountsAsRecoverable = false,
            UseRecycleBin = false,
        });
    }

    internal static void TryAddUpgradeLeftovers(List<CleanupItem> results, string systemDrive, CancellationToken cancellationToken)
    {
        // Each name is looked up at the drive root, for example C:\$WINDOWS.~BT, and absent
        // folders are skipped.
        string[] upgradeFolders = { "$WINDOWS.~BT", "$WINDOWS.~WS" };

        foreach (string folderName in upgradeFolders)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string path = Path.Combine(systemDrive, folderName);
            if (!Directory.Exists(path))
                continue;

            long totalSize = SafeDirectorySize(path, cancellationToken);
            DateTime lastWriteUtc = SafeGetLastWrite(path);

            results.Add(new CleanupItem
            {
                Id = $"winleftover-{Guid.NewGuid():N}",
                Path = path,
                Category = ScanCategory.WindowsLeftovers,
                SizeBytes = totalSize,
                LastModifiedUtc = lastWriteUtc,
                DetectionReason = "Résidu d'une mise à niveau Windows (installation précédente, rollback ou récupération)",
                Risk = RiskLevel.Orange,
                Recommendation = "La suppression peut empêcher un retour en arrière vers l'installation Windows précédente. Généralement supprimable si la mise à niveau est terminée depuis plusieurs jours sans problème constaté, mais à vérifier avant confirmation.",
                CountsAsRecoverable = false,
                UseRecycleBin = false,
            });
        }
    }

    /// <summary>
    /// An error on one file skips just that file, while an error from the enumeration itself ends
    /// the walk and returns the partial total. Cancellation is not caught and propagates to the
    /// caller.
    /// </summary>
    private static long SafeDirectorySize(string path, CancellationToken cancellationToken)
    {
        long total = 0L;
        try
        {
            var dirInfo = new DirectoryInfo(path);
            foreach (var file in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Length may throw for a file removed or made inaccessible after enumeration,
                    // and its bytes are then left out.
                    total += file.Length;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        return total;
    }

    /// <summary>
    /// If the timestamp cannot be read, the current time is returned, so the folder appears freshly
    /// modified.
    /// </summary>
    private static DateTime SafeGetLastWrite(string path)
    {
        try
        {
            return Directory.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return DateTime.UtcNow;
        }
    }
}
