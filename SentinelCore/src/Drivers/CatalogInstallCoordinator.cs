/*
 * Every exit from RunAsync passes through Record, which builds the DriverInstallResult and, unless
 * recordAttempt is false, also writes a DriverHistoryEntry to the history store. The injected
 * clock sets the start time, the polling deadline and the history timestamps. The injected delay
 * drives both the job polling and the version readback. A job is polled only after the service has
 * returned a job id, and the version is read back only after the job reports success.
 */
namespace Sentinel.Core.Drivers;

/// <summary>
/// Enchaîne un pilote Microsoft Update: refus absolu en session de jeu, point
/// de restauration, demande au service, suivi de son travail, relecture de la
/// version installée. Le service refait chaque contrôle avant son travail;
/// cette étape ne sert qu'à donner un verdict honnête dans l'interface.
/// </summary>
public sealed class CatalogInstallCoordinator
{
    /// <summary>
    /// At one status request every two seconds, the 45-minute limit allows roughly 1350 polls,
    /// fewer if each request takes time.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(45);

    readonly IRestorePointClient _restorePoints;
    readonly ICatalogInstallClient _client;
    readonly IDriverSource _drivers;
    readonly Func<bool> _gameRunning;
    readonly DriverHistoryStore _history;
    readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Defaults to Task.Delay, so polling and readback take real time unless another delay is
    /// injected.
    /// </summary>
    readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public CatalogInstallCoordinator(IRestorePointClient restorePoints, ICatalogInstallClient client, IDriverSource drivers,
        Func<bool> gameRunning, DriverHistoryStore history, Func<DateTime>? utcNow = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    public async Task<DriverInstallResult> RunAsync(UpdateCandidate candidate, DriverEntry? entry, bool proceedWithoutRestorePoint, IProgress<DriverInstallProgress>? progress,
        CancellationToken cancellationToken, RestorePointOutcome? sharedRestorePoint = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        DateTime started = _utcNow();
        // Refusals that happen before the restore point step still report and record a
        // NotRequested restore outcome.
        RestorePointOutcome restore = new(RestorePointStatus.NotRequested);
        // Stays null until the service accepts the job; the cancellation handler uses it to decide
        // whether the attempt goes to history.
        string? jobId = null;
        try
        {
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Checking));
            // Refus et cible d'abord: le service refait ces contrôles, mais l'erreur utile
            // doit précéder tout coût de point de restauration.
            if (_gameRunning()) return Record(DriverInstallStatus.Refused, "game-running", restore, jobId, started, entry, candidate, recordAttempt: false);
            if (candidate.Source != CandidateSource.MicrosoftCatalog || candidate.CatalogDriver is null
                || string.IsNullOrWhiteSpace(candidate.HardwareId))
                return Record(DriverInstallStatus.Refused, "not-found", restore, jobId, started, entry, candidate, recordAttempt: false);

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.RestorePoint));
            (restore, bool confirm) = await RestorePointStep.EnsureAsync(
                    _restorePoints, "Sentinel - avant pilote " + Truncate(candidate.Title, 120), proceedWithoutRestorePoint,
                    sharedRestorePoint, cancellationToken)
                .ConfigureAwait(false);
            // When the restore point step asks for a user decision, the method returns before the
            // service is ever contacted.
            if (confirm)
                return Record(DriverInstallStatus.RestorePointNeedsDecision, restore.Reason, restore, jobId, started, entry, candidate, recordAttempt: false);

            (jobId, string? refusal) = await _client.StartCatalogAsync(candidate.CatalogDriver.UpdateId,
                candidate.HardwareId, cancellationToken).ConfigureAwait(false);
            if (jobId is null)
            {
                // Only the "game-running" and "busy" refusals map to Refused; any other code, or
                // no answer at all, counts as an install failure.
                DriverInstallStatus status = refusal is "game-running" or "busy" ? DriverInstallStatus.Refused : DriverInstallStatus.InstallFailed;
                // A rejected request is kept in history only if a restore point was created or
                // skipped, since the user already went past that step.
                return Record(status, refusal ?? "service-unavailable", restore, jobId, started, entry, candidate,
                    recordAttempt: restore.Status is RestorePointStatus.Created or RestorePointStatus.Skipped);
            }

            // The deadline uses the injected clock, so the loop ends on time even if the service
            // never answers.
            DateTime deadline = _utcNow() + MaximumDuration;
            WindowsUpdateJobState? state = null;
            while (_utcNow() < deadline)
            {
                state = await _client.GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
                // A null status does not end the loop; the method waits and asks again.
                if (state is not null)
                {
                    // Any phase other than "Downloading" is shown as Installing.
                    progress?.Report(new DriverInstallProgress(state.Phase == "Downloading" ? DriverInstallPhase.Downloading : DriverInstallPhase.Installing, state.Percent));
                    if (state.Finished) break;
                }
                // The delay receives the token, so cancellation during a wait surfaces as
                // OperationCanceledException and ends as Cancelled.
                await _delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
            // state holds only the latest poll, so a null answer on the final poll counts as
            // service-unavailable even if earlier polls succeeded.
            if (state is null || !state.Finished)
                return Record(DriverInstallStatus.InstallFailed, "service-unavailable", restore, jobId, started, entry, candidate);
            if (!state.Succeeded)
                return Record(DriverInstallStatus.InstallFailed, state.ErrorCode, restore, jobId, started, entry, candidate, state.Error);

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.CheckingResult));
            // La liste des pilotes peut encore se mettre à jour juste après la fin du travail;
            // la version installée est relue avec un délai court et borné.
            string? installedVersion = entry is null ? null : await ReadVersionWhenSettledAsync(entry, candidate.AvailableVersion, cancellationToken).ConfigureAwait(false);
            // A pending reboot counts as success whatever the readback shows; without a readback
            // value, the announced version is recorded.
            if (state.RebootRequired)
                return Record(DriverInstallStatus.SucceededRebootRequired, null, restore, jobId, started, entry, candidate, toVersion: installedVersion ?? candidate.AvailableVersion);
            // If the readback never reaches the expected version, the result is Incomplete rather
            // than a failure.
            return DottedVersion.IsCurrent(installedVersion, candidate.AvailableVersion)
                ? Record(DriverInstallStatus.Succeeded, null, restore, jobId, started, entry, candidate, toVersion: installedVersion)
                : Record(DriverInstallStatus.Incomplete, null, restore, jobId, started, entry, candidate, toVersion: installedVersion);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is written to history only once a job id exists.
            return Record(DriverInstallStatus.Cancelled, null, restore, jobId, started, entry, candidate, recordAttempt: jobId is not null);
        }
        catch (Exception error)
        {
            // The code stays null, so the history entry falls back to this exception message as
            // its reason.
            return Record(DriverInstallStatus.InstallFailed, null, restore, jobId, started, entry, candidate,
                error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Readback makes one initial read and then waits in 2-second steps up to 30 seconds, which is
    /// at most 16 reads.
    /// </summary>
    static readonly TimeSpan ReadbackStep = TimeSpan.FromSeconds(2);
    static readonly TimeSpan ReadbackWait = TimeSpan.FromSeconds(30);

    /// <summary>Relit la version installée jusqu'à atteindre la version attendue, pendant un délai borné.</summary>
    async Task<string?> ReadVersionWhenSettledAsync(DriverEntry entry, string? expectedVersion, CancellationToken cancellationToken)
    {
        TimeSpan waited = TimeSpan.Zero;
        // Task.Run moves the inventory rebuild off the caller's thread.
        string? current = await Task.Run(() => ReadInstalledVersion(entry)).ConfigureAwait(false);
        // waited counts only the delays, so the time spent reading adds to the 30 seconds.
        while (!DottedVersion.IsCurrent(current, expectedVersion) && waited < ReadbackWait)
        {
            await _delay(ReadbackStep, cancellationToken).ConfigureAwait(false);
            waited += ReadbackStep;
            current = await Task.Run(() => ReadInstalledVersion(entry)).ConfigureAwait(false);
        }
        return current;
    }

    /// <summary>
    /// Matches the first inventory entry whose name and vendor equal the target, ignoring case; it
    /// returns null when the device is no longer listed.
    /// </summary>
    string? ReadInstalledVersion(DriverEntry entry) => DriverInventory.Build(_drivers.Read(), _utcNow()).Entries
        .FirstOrDefault(candidate => candidate.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)
            && candidate.Vendor.Equals(entry.Vendor, StringComparison.OrdinalIgnoreCase))?.Version;

    DriverInstallResult Record(DriverInstallStatus status, string? code, RestorePointOutcome restore, string? jobId, DateTime started, DriverEntry? entry,
        UpdateCandidate candidate, string? detail = null, string? toVersion = null, bool recordAttempt = true)
    {
        DriverHistoryEntry? recorded = null;
        if (recordAttempt)
        {
            // The end time is taken when the result is recorded, so it includes the readback wait.
            recorded = new DriverHistoryEntry(
                Guid.NewGuid().ToString("N"),
                started,
                _utcNow(),
                DriverOperationKind.MicrosoftCatalog,
                entry?.Name ?? candidate.Title,
                entry?.Vendor ?? candidate.Vendor,
                candidate.InstalledVersion,
                toVersion,
                entry?.InfName,
                null,
                InstallResults.OutcomeOf(status),
                code ?? detail ?? RestorePointStep.ReasonDetail(restore),
                restore.Status,
                restore.Name,
                status == DriverInstallStatus.SucceededRebootRequired,
                null,
                jobId);
            _history.Add(recorded);
        }
        // The same result is returned whether or not it was recorded; recorded is null when
        // history was skipped.
        return new DriverInstallResult(status, code, detail, restore, candidate.InstalledVersion, toVersion, recorded);
    }

    /// <summary>
    /// Limits the restore point label; for example, a 150-character title keeps its first 120
    /// characters.
    /// </summary>
    static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];
}
