using System.Globalization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Installs one catalogued driver package with <c>winget upgrade</c>. The pendant of
/// <see cref="CatalogInstallCoordinator"/> for the route Sentinel runs itself.
/// </summary>
/// <remarks>
/// The version <c>winget</c> reads back after the install decides success. The installer's exit
/// code only tells whether that version waits for a reboot. Exit codes otherwise only decide how an
/// outcome without the new version is reported. The restore point is the shared guardrail, with the
/// same "continue anyway" decision as the other install paths.
/// </remarks>
public sealed class WingetInstallCoordinator
{
    private readonly IRestorePointClient _restorePoints;
    private readonly WingetUpdateSource _winget;
    private readonly Func<bool> _gameRunning;
    private readonly DriverHistoryStore _history;
    private readonly Func<DateTime> _utcNow;
    private readonly IRebootProbe? _rebootProbe;

    /// <param name="gameRunning">Checked at the start of each run, before anything is touched.</param>
    public WingetInstallCoordinator(
        IRestorePointClient restorePoints,
        WingetUpdateSource winget,
        Func<bool> gameRunning,
        DriverHistoryStore history,
        Func<DateTime>? utcNow = null,
        IRebootProbe? rebootProbe = null)
    {
        _rebootProbe = rebootProbe;
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _winget = winget ?? throw new ArgumentNullException(nameof(winget));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <param name="sharedRestorePoint">
    /// The restore point already made for this install action, when there was one (the same
    /// parameter <see cref="CatalogInstallCoordinator"/> takes), so the owner is not asked twice
    /// about the same package install. <see langword="null"/> keeps the behaviour of a direct call.
    /// </param>
    public async Task<DriverInstallResult> RunAsync(
        UpdateCandidate candidate,
        bool proceedWithoutRestorePoint,
        IProgress<DriverInstallProgress>? progress,
        CancellationToken cancellationToken,
        RestorePointOutcome? sharedRestorePoint = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The start time is taken once, so every history entry covers the whole run, including the
        // restore point step.
        var started = _utcNow();
        // This starts as NotRequested so a cancellation or failure before the restore point step
        // reports that no restore point was made, and a cancellation there is not recorded.
        var restore = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);

        try
        {
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Checking, 0));
            // This check comes first, so a running game stops the run before any restore point or
            // package manager call.
            if (_gameRunning())
                return Finish(DriverInstallStatus.Refused, "game-running");
            /* A vendor outside the allowed prefix is refused before anything is asked of the
               owner. */
            if (candidate.Source != CandidateSource.Winget || !WingetDriverPackages.IsAllowed(candidate.PackageId))
                return Finish(DriverInstallStatus.Refused, "unsupported");

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.RestorePoint, 0));
            (restore, var stop) = await RestorePointStep
                .EnsureAsync(_restorePoints,
                    "Sentinel - avant pilote " + candidate.Title + " " + candidate.AvailableVersion,
                    proceedWithoutRestorePoint, sharedRestorePoint, cancellationToken)
                .ConfigureAwait(false);
            // When the owner has not decided to go on without a restore point, nothing has been
            // installed yet, so the result is returned without a history entry.
            if (stop)
                return Finish(DriverInstallStatus.RestorePointNeedsDecision, restore.Reason);

            // This is the last cancellation check before the install. After it, cancellation can
            // only come from inside UpgradeAsync.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Installing, 0));
            /* Captured between the guardrail and the install itself, so a reboot request written
               while the restore point was being made is not attributed to this package. */
            var rebootBefore = RebootEvidence.TryRead(_rebootProbe);
            var run = await _winget.UpgradeAsync(candidate.PackageId, cancellationToken)
                .ConfigureAwait(false);
            // A timed-out run is recorded but never read back, so the history holds no installed
            // version for it.
            if (run.TimedOut)
                return Finish(DriverInstallStatus.InstallFailed, "timed-out", record: true);

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.CheckingResult, 0));
            // The read-back ignores the caller's token, so the reported outcome reflects what is
            // actually installed even when cancellation came during the install.
            var readBack = await _winget.ReadInstalledVersionAsync(candidate.PackageId, CancellationToken.None)
                .ConfigureAwait(false);
            // This can be null when the output holds no installer exit code. Null never means a
            // reboot is required, and the history shows it as "?".
            var installerExit = WingetOutput.InstallerExitCode(run.Output);

            /* The version now installed is the witness, and it is checked before any exit code
               is believed. An exit code that goes against what is now installed is an uncertain
               outcome, shown as such, never as a success. */
            if (DottedVersion.IsCurrentPadded(readBack, candidate.AvailableVersion))
            {
                // Finish also builds successful results. Every branch from here on is recorded in
                // the history.
                return Finish(
                    WingetOutput.MeansRebootRequired(installerExit)
                        ? DriverInstallStatus.SucceededRebootRequired
                        : DriverInstallStatus.Succeeded,
                    installedVersion: readBack,
                    record: true);
            }

            // The invariant culture keeps the recorded exit code free of culture-specific signs,
            // for example "-1" rather than a localized minus.
            var exitCode = run.ExitCode.ToString(CultureInfo.InvariantCulture);
            if (run.ExitCode == 0)
            {
                /* winget's own 0 with nothing new installed is not success. Fresh "reboot pending"
                   flags are the witness that the update was queued for the next start. */
                return RebootEvidence.QueuedSince(_rebootProbe, rebootBefore)
                    ? Finish(DriverInstallStatus.SucceededRebootRequired,
                        installedVersion: readBack, record: true,
                        historyDetail: "reboot-pending-files; installer-exit: "
                            + (installerExit?.ToString(CultureInfo.InvariantCulture) ?? "?"))
                    : Finish(DriverInstallStatus.Incomplete, detail: exitCode,
                        installedVersion: readBack, record: true);
            }
            // For this one package manager code, the installer's own exit code is reported
            // separately. Any other nonzero code is reported as eight hex digits of its unsigned
            // value, for example -1 becomes "winget 0xFFFFFFFF".
            return run.ExitCode == unchecked((int)0x8A150006)
                ? Finish(DriverInstallStatus.InstallFailed, "winget-installer-failed",
                    installerExit?.ToString(CultureInfo.InvariantCulture),
                    readBack, true,
                    "winget-installer-failed: " + (installerExit?.ToString(CultureInfo.InvariantCulture) ?? "?"))
                : Finish(DriverInstallStatus.InstallFailed,
                    detail: "winget 0x" + ((uint)run.ExitCode).ToString("X8", CultureInfo.InvariantCulture),
                    installedVersion: readBack, record: true);
        }
        catch (OperationCanceledException)
        {
            /* A cancellation is recorded only once the restore point step has been passed. */
            return Finish(DriverInstallStatus.Cancelled,
                record: restore.Status is RestorePointStatus.Created or RestorePointStatus.Skipped);
        }
        catch (Exception exception)
        {
            // The base exception's message is kept because it names the innermost cause rather
            // than a wrapper.
            return Finish(DriverInstallStatus.InstallFailed, detail: exception.GetBaseException().Message, record: true);
        }

        DriverInstallResult Finish(
            DriverInstallStatus status,
            string? code = null,
            string? detail = null,
            string? installedVersion = null,
            bool record = false,
            string? historyDetail = null)
        {
            DriverHistoryEntry? entry = null;
            // Unrecorded outcomes still return a result. Only the history entry is skipped, and
            // the result's entry is null.
            if (record)
            {
                /* Written before the outcome object is built, so the message is recorded with
                   the outcome it describes. */
                entry = new DriverHistoryEntry(
                    Guid.NewGuid().ToString("N"), started, _utcNow(),
                    DriverOperationKind.Winget,
                    candidate.Title, candidate.Vendor,
                    candidate.InstalledVersion, installedVersion,
                    null, null,
                    InstallResults.OutcomeOf(status),
                    historyDetail ?? code ?? detail ?? RestorePointStep.ReasonDetail(restore),
                    restore.Status, restore.Name,
                    status == DriverInstallStatus.SucceededRebootRequired,
                    null, null);
                // The entry is added before the result is returned, so a throwing history store
                // escapes this local function rather than returning a result.
                _history.Add(entry);
            }
            return new DriverInstallResult(
                status, code, detail, restore, candidate.InstalledVersion, installedVersion, entry);
        }
    }
}
