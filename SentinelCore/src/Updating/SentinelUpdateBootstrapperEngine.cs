using System.IO.Compression;
using System.Security.Cryptography;

namespace Sentinel.Core.Updating;

public sealed record SentinelUpdateBootstrapperResult(
    bool Success,
    SentinelUpdateCheckpointStatus FinalStatus,
    string? Error);

public sealed record SentinelUpdateBootstrapperProgress(
    SentinelUpdateBootstrapperStage Stage,
    int PercentComplete,
    string Message);

/// <summary>
/// Stage-based elevated-side update step execution engine. Per-folder
/// backup/replace/restore delegate to <see cref="SentinelUpdateDirectoryReplacer"/>;
/// service control goes through the <see cref="ISentinelUpdateServiceController"/>
/// abstraction so tests never touch the real Windows Service Control Manager.
/// Every stage transition is persisted through the SentinelUpdateCheckpointStore,
/// so an interrupted run can be resumed with RecoverAsync.
/// </summary>
public sealed class SentinelUpdateBootstrapperEngine
{
    private readonly ISentinelUpdateServiceController _serviceController;
    private readonly ISentinelUpdateProcessLauncher _processLauncher;
    private readonly Action<string> _log;
    private readonly SentinelUpdateDirectoryReplacer.RetryPolicy _retryPolicy;

    /// <param name="serviceController">Service control abstraction (stop/start).</param>
    /// <param name="processLauncher">Relaunch of the new app executable once the service is running.</param>
    /// <param name="log">Diagnostic line sink.</param>
    /// <param name="retryPolicy">
    /// Override the per-directory retry used by every replace/restore/
    /// backup (tests pass a fast zero-delay policy). Defaults to
    /// <see cref="SentinelUpdateDirectoryReplacer.DefaultPolicy"/>.
    /// </param>
    public SentinelUpdateBootstrapperEngine(
        ISentinelUpdateServiceController serviceController,
        ISentinelUpdateProcessLauncher processLauncher,
        Action<string>? log = null,
        SentinelUpdateDirectoryReplacer.RetryPolicy? retryPolicy = null)
    {
        ArgumentNullException.ThrowIfNull(serviceController);
        ArgumentNullException.ThrowIfNull(processLauncher);

        _serviceController = serviceController;
        _processLauncher = processLauncher;
        // A null log becomes a no-op sink, so every later _log call needs no null check.
        _log = log ?? (static _ => { });
        _retryPolicy = retryPolicy ?? SentinelUpdateDirectoryReplacer.DefaultPolicy;
    }

    /// <summary>
    /// Runs the update from a persisted, non-terminal checkpoint.
    /// Verifies the staged package's size and SHA-256 again before any file is
    /// replaced, stops the service, backs up the current install, extracts and
    /// swaps app + service content, verifies the installed files, restarts the
    /// service and optionally relaunches the app, reporting each step through
    /// the progress sink. On any failure, falls through to the shared
    /// RollbackAsync path.
    /// </summary>
    public async Task<SentinelUpdateBootstrapperResult> RunAsync(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        bool relaunchApp,
        CancellationToken cancellationToken = default,
        IProgress<SentinelUpdateBootstrapperProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpointPath);

        // A finished run is reported from its stored status and nothing is redone; only Success
        // counts as success.
        if (checkpoint.Status.IsTerminal())
        {
            return new SentinelUpdateBootstrapperResult(
                checkpoint.Status == SentinelUpdateCheckpointStatus.Success,
                checkpoint.Status,
                checkpoint.Error);
        }

        try
        {
            Report(progress, SentinelUpdateBootstrapperStage.Preparing, 5, "Vérification du paquet téléchargé…");

            // Security ordering:
            // 1. re-verify the staged package SHA-256 against checkpoint.PackageSha256
            // 2. stop service
            // 3. backup
            // 4. extract next to the verified package
            // 5. install from the extracted copy
            _log("Ré-vérification SHA-256 du paquet avant toute action…");
            // These checks come before the service stop so a missing or altered package fails
            // while nothing is touched yet, and the rollback path finds no backup and reports no
            // action.
            if (!File.Exists(checkpoint.PackagePath))
            {
                throw new InvalidOperationException("Le paquet de mise à jour est introuvable : " + checkpoint.PackagePath);
            }

            var packageFile = new FileInfo(checkpoint.PackagePath);
            // The size check is a cheap mismatch test before hashing the whole file.
            if (packageFile.Length != checkpoint.PackageSizeBytes)
            {
                throw new InvalidOperationException("La taille du paquet a changé depuis sa vérification.");
            }

            if (!await SentinelUpdateFileVerifier.VerifySha256Async(checkpoint.PackagePath, checkpoint.PackageSha256, cancellationToken))
            {
                throw new InvalidOperationException("Le SHA-256 du paquet a changé depuis sa vérification — refus total.");
            }

            Report(progress, SentinelUpdateBootstrapperStage.StoppingService, 20, "Arrêt du service Sentinel…");
            _log("Arrêt du Service Windows (" + checkpoint.ServiceName + ")…");

            if (_serviceController.IsRunning(checkpoint.ServiceName))
            {
                _serviceController.Stop(checkpoint.ServiceName, TimeSpan.FromSeconds(30));
            }

            // Persisted only after the stop, so a resumed run knows the service may be down.
            checkpoint = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.ServicesStopped);

            Report(progress, SentinelUpdateBootstrapperStage.Backup, 30, "Sauvegarde de la version actuelle…");
            _log("Sauvegarde de l'installation actuelle…");

            BackupDirectory(checkpoint.AppInstallDir, checkpoint.BackupAppDir);
            BackupDirectory(checkpoint.ServiceInstallDir, checkpoint.BackupServiceDir);

            // BackedUp is the status that lets rollback and recovery restore; it is saved only
            // once both backups exist.
            checkpoint = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.BackedUp);

            _log("Extraction du paquet vérifié…");
            // Extracts next to the verified package; a leftover folder from an earlier run is
            // deleted so no stale file mixes into the install.
            var extractDir = checkpoint.PackagePath + ".extract";
            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, recursive: true);
            }

            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(checkpoint.PackagePath, extractDir);

            var appSourceDir = Path.Combine(extractDir, "app");
            var serviceSourceDir = Path.Combine(extractDir, "service");
            // An absent or empty 'app' or 'service' folder aborts before either install folder is
            // replaced.
            if (!Directory.Exists(appSourceDir) || !Directory.EnumerateFileSystemEntries(appSourceDir).Any())
            {
                throw new InvalidOperationException("Le paquet ne contient pas de dossier 'app' exploitable.");
            }

            if (!Directory.Exists(serviceSourceDir) || !Directory.EnumerateFileSystemEntries(serviceSourceDir).Any())
            {
                throw new InvalidOperationException("Le paquet ne contient pas de dossier 'service' exploitable.");
            }

            Report(progress, SentinelUpdateBootstrapperStage.InstallingApp, 45, "Installation de l'application…");
            _log("Remplacement de l'App et du Service…");
            ReplaceDirectory(appSourceDir, checkpoint.AppInstallDir);

            Report(progress, SentinelUpdateBootstrapperStage.InstallingService, 55, "Installation du service…");
            ReplaceDirectory(serviceSourceDir, checkpoint.ServiceInstallDir);

            // This stage only reports progress; no work happens here.
            Report(progress, SentinelUpdateBootstrapperStage.UpdatingStreamDeck, 62, "Mise à jour du plugin Stream Deck…");

            Report(progress, SentinelUpdateBootstrapperStage.Verifying, 68, "Vérification de l'installation…");
            _log("Vérification fichier par fichier de l'installation…");
            // Compares against the extracted copy, which is deleted only after both folders pass.
            VerifyDirectoriesMatch(appSourceDir, checkpoint.AppInstallDir);
            VerifyDirectoriesMatch(serviceSourceDir, checkpoint.ServiceInstallDir);

            // Failure to remove the extract folder does not fail the update.
            try
            {
                Directory.Delete(extractDir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                /* staging cleanup is best-effort */
            }

            checkpoint = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.FilesReplaced);

            Report(progress, SentinelUpdateBootstrapperStage.StartingService, 80, "Démarrage du service…");
            _log("Démarrage du Service Windows…");
            _serviceController.Start(checkpoint.ServiceName, TimeSpan.FromSeconds(30));
            // Start is not trusted alone; the service must report running or the update rolls
            // back.
            if (!_serviceController.IsRunning(checkpoint.ServiceName))
            {
                throw new InvalidOperationException("Le Service Windows n'a pas confirmé l'état Running après démarrage.");
            }

            Report(progress, SentinelUpdateBootstrapperStage.HealthCheck, 90, "Vérification du service…");
            checkpoint = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.ServiceStarted);

            if (relaunchApp)
            {
                Report(progress, SentinelUpdateBootstrapperStage.RelaunchingApp, 95, "Relance de Sentinel…");
                _log("Relance de la nouvelle App…");
                var appExe = Path.Combine(checkpoint.AppInstallDir, checkpoint.AppExeName);
                if (!_processLauncher.TryStart(appExe))
                {
                    throw new InvalidOperationException("Impossible de relancer la nouvelle App après mise à jour.");
                }
            }

            // Success is saved before pruning, so a prune failure cannot turn the result into a
            // rollback.
            checkpoint = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.Success);

            // Prune older update backups now that the new release is installed
            // and started. Best-effort: a prune failure cannot affect the
            // successful update result.
            PruneOldBackups(checkpoint);

            Report(progress, SentinelUpdateBootstrapperStage.Completed, 100, "Mise à jour terminée");
            _log("Mise à jour terminée avec succès (" + checkpoint.FromVersion + " → " + checkpoint.ToAppVersion + ").");
            return new SentinelUpdateBootstrapperResult(true, SentinelUpdateCheckpointStatus.Success, null);
        }
        catch (Exception ex)
        {
            _log("ÉCHEC : " + ex.Message);
            Report(progress, SentinelUpdateBootstrapperStage.RollingBack, 10, "La mise à jour a rencontré une erreur : restauration de la version précédente…");
            // The checkpoint passed here is the last one saved, so rollback sees how far the run
            // got.
            return await RollbackAsync(checkpoint, checkpointPath, ex.Message, progress);
        }
    }

    /// <summary>
    /// Resumes an update that the bootstrapper process was interrupted in
    /// (process killed, machine rebooted, ...) from the last persisted
    /// checkpoint. Never re-runs work: a state with usable backups is rolled
    /// back to the previous version; an interrupted-before-backup state keeps its
    /// files as-is (nothing to undo), has a stopped service restarted, and is
    /// recorded as RolledBack.
    /// </summary>
    public async Task<SentinelUpdateBootstrapperResult> RecoverAsync(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        CancellationToken cancellationToken = default,
        IProgress<SentinelUpdateBootstrapperProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpointPath);

        if (checkpoint.Status.IsTerminal())
        {
            return new SentinelUpdateBootstrapperResult(
                checkpoint.Status == SentinelUpdateCheckpointStatus.Success,
                checkpoint.Status,
                checkpoint.Error);
        }

        _log("Reprise après interruption détectée (dernier état connu : " + checkpoint.Status + ").");

        // Both backup folders must exist as well as the BackedUp status; with either missing
        // nothing can be restored.
        var needsRollback = checkpoint.Status >= SentinelUpdateCheckpointStatus.BackedUp
            && Directory.Exists(checkpoint.BackupAppDir)
            && Directory.Exists(checkpoint.BackupServiceDir);

        if (!needsRollback)
        {
            _log("Aucune sauvegarde exploitable trouvée : aucun fichier n'avait encore été touché — rien à restaurer.");
            // Recorded as RolledBack so the checkpoint turns terminal and later calls return
            // without action.
            var startError = RestartStoppedService(checkpoint);
            var recorded = startError is null
                ? Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.RolledBack, error: "Interrompue avant toute modification de fichiers (aucune sauvegarde) — reprise sûre sans action.")
                : Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.Failed, error: "Redémarrage du service échoué : " + startError);
            Report(progress, SentinelUpdateBootstrapperStage.RolledBack, 100, "Aucune action nécessaire");
            return new SentinelUpdateBootstrapperResult(false, recorded.Status, recorded.Error);
        }

        return await RollbackAsync(checkpoint, checkpointPath, "Reprise après interruption : rollback déterministe vers la sauvegarde.", progress);
    }

    /// <summary>
    /// Restores the previous app+service installation from the checkpoint's
    /// backup folders. Every failure inside this path is logged and folded
    /// into the returned result (FinalStatus + Error) and the persisted
    /// checkpoint instead of propagating as an exception.
    /// </summary>
    private async Task<SentinelUpdateBootstrapperResult> RollbackAsync(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        string? reason,
        IProgress<SentinelUpdateBootstrapperProgress>? progress = null)
    {
        // Makes the rest of the method run as a continuation instead of inline.
        await Task.Yield();

        // Same backup check as RecoverAsync: a failure before BackedUp changed no file, so nothing
        // is restored; a service stopped by this run is restarted.
        if (!(checkpoint.Status >= SentinelUpdateCheckpointStatus.BackedUp
            && Directory.Exists(checkpoint.BackupAppDir)
            && Directory.Exists(checkpoint.BackupServiceDir)))
        {
            _log("Aucune sauvegarde disponible — aucun fichier n'avait été modifié.");
            var startError = RestartStoppedService(checkpoint);
            var recorded = startError is null
                ? Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.RolledBack, error: reason)
                : Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.Failed, error: reason + " | Redémarrage du service échoué : " + startError);
            Report(progress, SentinelUpdateBootstrapperStage.RolledBack, 100, "Aucune action nécessaire");
            return new SentinelUpdateBootstrapperResult(false, recorded.Status, recorded.Error);
        }

        try
        {
            Report(progress, SentinelUpdateBootstrapperStage.RollingBack, 30, "Arrêt du service avant restauration…");
            _log("[ROLLBACK] Arrêt du Service avant restauration…");
            // A stop failure does not block the restore; a locked file then surfaces from the
            // restore itself.
            try
            {
                if (_serviceController.IsRunning(checkpoint.ServiceName))
                {
                    _serviceController.Stop(checkpoint.ServiceName, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception stopEx)
            {
                _log("[ROLLBACK] Arrêt du Service ignoré (non bloquant) : " + stopEx.Message);
            }

            Report(progress, SentinelUpdateBootstrapperStage.RollingBack, 50, "Restauration de la version précédente…");
            _log("[ROLLBACK] Restauration de l'App précédente…");
            RestoreDirectory(checkpoint.BackupAppDir, checkpoint.AppInstallDir);

            Report(progress, SentinelUpdateBootstrapperStage.RollingBack, 70, "Restauration du service précédent…");
            _log("[ROLLBACK] Restauration du Service précédent…");
            RestoreDirectory(checkpoint.BackupServiceDir, checkpoint.ServiceInstallDir);

            Report(progress, SentinelUpdateBootstrapperStage.RollingBack, 90, "Redémarrage du service…");
            _log("[ROLLBACK] Redémarrage du Service restauré…");
            _serviceController.Start(checkpoint.ServiceName, TimeSpan.FromSeconds(30));

            // The original failure reason is kept as the error, so a successful rollback still
            // reports why the update failed.
            var rolledBack = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.RolledBack, error: reason);
            Report(progress, SentinelUpdateBootstrapperStage.RolledBack, 100, "Sentinel a été restauré dans sa version précédente");
            _log("[ROLLBACK] Terminé : App et Service appartiennent de nouveau à " + checkpoint.FromVersion + ".");
            return new SentinelUpdateBootstrapperResult(false, rolledBack.Status, rolledBack.Error);
        }
        catch (Exception ex)
        {
            _log("[ROLLBACK] ÉCHEC CRITIQUE : " + ex.Message);
            // Failed holds both the update reason and the rollback error; as a terminal status it
            // stops further automatic attempts.
            var failed = Checkpoint(checkpoint, checkpointPath, SentinelUpdateCheckpointStatus.Failed, error: reason + " | Rollback échoué : " + ex.Message);
            Report(progress, SentinelUpdateBootstrapperStage.Failed, 100, "Échec critique : intervention manuelle nécessaire");
            return new SentinelUpdateBootstrapperResult(false, failed.Status, failed.Error);
        }
    }

    private SentinelUpdateCheckpoint Checkpoint(SentinelUpdateCheckpoint checkpoint, string checkpointPath, SentinelUpdateCheckpointStatus status, string? error = null)
    {
        // Every transition is saved before the method continues, so an interruption resumes from
        // the last completed step.
        var updated = checkpoint.WithStatus(status, error);
        SentinelUpdateCheckpointStore.Save(checkpointPath, updated);
        return updated;
    }

    private static void Report(IProgress<SentinelUpdateBootstrapperProgress>? progress, SentinelUpdateBootstrapperStage stage, int percentComplete, string message)
    {
        progress?.Report(new SentinelUpdateBootstrapperProgress(stage, percentComplete, message));
    }

    /// <summary>
    /// Restarts the service when the checkpoint shows this run had stopped it.
    /// Returns the start error message, or null when nothing failed.
    /// </summary>
    private string? RestartStoppedService(SentinelUpdateCheckpoint checkpoint)
    {
        if (checkpoint.Status < SentinelUpdateCheckpointStatus.ServicesStopped)
        {
            return null;
        }

        try
        {
            if (!_serviceController.IsRunning(checkpoint.ServiceName))
            {
                _log("Redémarrage du Service Windows arrêté…");
                _serviceController.Start(checkpoint.ServiceName, TimeSpan.FromSeconds(30));
            }

            return null;
        }
        catch (Exception ex)
        {
            _log("Redémarrage du Service échoué : " + ex.Message);
            return ex.Message;
        }
    }

    /// <summary>
    /// Update-time backup retention: runs <see cref="SentinelUpdateRetention.PruneBackups"/>
    /// on <c>checkpoint.BackupAppDir</c>'s parent (the backups root). Swallows
    /// IO/access failures: this already-succeeded update must keep its success
    /// result even if the cleanup itself fails.
    /// </summary>
    private void PruneOldBackups(SentinelUpdateCheckpoint checkpoint)
    {
        try
        {
            // Backups are taken to share one parent folder; with no parent, pruning is skipped.
            var backupsRoot = Path.GetDirectoryName(checkpoint.BackupAppDir);
            if (string.IsNullOrEmpty(backupsRoot))
            {
                return;
            }

            // No folder names are passed to keep.
            var removed = SentinelUpdateRetention.PruneBackups(backupsRoot, Array.Empty<string>(), _log);
            if (removed > 0)
            {
                _log("Sauvegardes de mise à jour supprimées (mise à jour réussie) : " + removed + ".");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("Ménage des anciennes sauvegardes ignoré : " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the current install folder into its backup folder through
    /// <see cref="SentinelUpdateDirectoryReplacer.Replace"/>.
    /// </summary>
    private void BackupDirectory(string sourceDir, string backupDir)
    {
        SentinelUpdateDirectoryReplacer.Replace(sourceDir, backupDir, _retryPolicy, _log);
    }

    /// <summary>
    /// Swaps the extracted package content into the install folder through
    /// <see cref="SentinelUpdateDirectoryReplacer.Replace"/>.
    /// </summary>
    private void ReplaceDirectory(string sourceDir, string destinationDir)
    {
        SentinelUpdateDirectoryReplacer.Replace(sourceDir, destinationDir, _retryPolicy, _log);
    }

    /// <summary>
    /// Restores a backup folder into the install folder through
    /// <see cref="SentinelUpdateDirectoryReplacer.Restore"/>.
    /// </summary>
    private void RestoreDirectory(string backupDir, string destinationDir)
    {
        SentinelUpdateDirectoryReplacer.Restore(backupDir, destinationDir, _retryPolicy, _log);
    }

    /// <summary>
    /// Post-replace verification: every file of the extracted source must exist
    /// in the installed folder with the same SHA-256. Any missing or differing
    /// file throws so the caller can roll back.
    /// </summary>
    private static void VerifyDirectoriesMatch(string sourceDir, string installedDir)
    {
        // Only files present in the package are checked; extra files in the install folder are not
        // flagged.
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var installedFile = Path.Combine(installedDir, relative);

            if (!File.Exists(installedFile))
            {
                throw new InvalidOperationException("Fichier manquant après remplacement : " + relative);
            }

            // Both streams stay open until the end of the loop pass, so the two files are locked
            // only during their comparison.
            using var sourceStream = File.OpenRead(file);
            using var installedStream = File.OpenRead(installedFile);
            var sourceHash = SHA256.HashData(sourceStream);
            var installedHash = SHA256.HashData(installedStream);
            if (!sourceHash.AsSpan().SequenceEqual(installedHash))
            {
                throw new InvalidOperationException("SHA-256 différent après remplacement : " + relative);
            }
        }
    }
}
