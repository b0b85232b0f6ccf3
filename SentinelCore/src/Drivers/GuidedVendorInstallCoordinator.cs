using System.Globalization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Installs one vendor package from a real handler, with the full restore-point guard.
/// <para>
/// This is the sixth chain the wizard drives. Legacy, Audio, Network and Graphics enter
/// through <see cref="DriverInstallCoordinator"/>, whose restore gate
/// (<c>RestorePointStep.Ensure</c>) runs once per selection batch because a driver
/// change touches kernel state. A vendor runtime stack is the same trust boundary:
/// a bundle can carry AMD's graphics runtime, chipset driver, and utilities
/// together, and starting such an installer without a recorded restore point
/// leaves nothing to roll back to. The guard here runs through
/// <see cref="RestorePointStep"/>, so one machinery governs what a restore point means.
/// </para>
/// <para>
/// Nothing here invents a driver: the handler supplies a <see cref="UpdateCandidate"/>
/// whose version, size and publisher were verified against its own installed state,
/// and a <see cref="GuidedInstallSpec"/> that pins the publisher this exact
/// category must carry. Trust rests in the Authenticode signature and its publisher,
/// never in the URL, because vendor URLs are redirect gateways.
/// </para>
/// </summary>
public sealed class GuidedVendorInstallCoordinator
    {
    /// <summary>Installer expansion factor: downloaded file plus extracted copy.</summary>
    private const double DiskSpaceFactor = 2.2;

    /// <summary>Minimum free space reserved on top of <see cref="DiskSpaceFactor"/>.</summary>
    private const long DiskSpaceMargin = 400L << 20;

    /// <summary>Declared-versus-served size tolerance, absorbing CDN Content-Encoding differences.</summary>
    private const double SizeTolerance = 0.10;

    private readonly IRestorePointClient _restorePoints;

    private readonly IInstallerDownloader _downloader;

    private readonly IInstallerVerifier _verifier;

    private readonly IInstallerLauncher _launcher;

    private readonly Func<bool> _gameRunning;

    private readonly Func<string, long> _freeBytes;

    private readonly DriverHistoryStore _history;

    private readonly string _downloadDirectory;

    private readonly Func<DateTime> _utcNow;

    private readonly IRebootProbe? _rebootProbe;

    /// <summary>
    /// Creates the coordinator.
    /// </summary>
    /// <param name="restorePoints">The restore path; its result is persisted in history.</param>
    /// <param name="downloader">Streams the payload off the UI thread.</param>
    /// <param name="verifier">Authenticode verification behind the identity gates.</param>
    /// <param name="launcher">The elevated, waited installer launch.</param>
    /// <param name="gameRunning">Live game check before launch.</param>
    /// <param name="freeBytes">Free space on the download volume.</param>
    /// <param name="history">The append-only audit record.</param>
    /// <param name="downloadDirectory">Root for per-candidate scratch folders.</param>
    /// <param name="utcNow">Clock seam; defaults to UTC now.</param>
    /// <param name="rebootProbe">
    /// Reads pending-file queues to tell a queued-for-next-start reboot from a stalled install;
    /// <see langword="null"/> reads nothing and labels the result rather than asserting a reboot.
    /// </param>
    public GuidedVendorInstallCoordinator(
        IRestorePointClient restorePoints,
        IInstallerDownloader downloader,
        IInstallerVerifier verifier,
        IInstallerLauncher launcher,
        Func<bool> gameRunning,
        Func<string, long> freeBytes,
        DriverHistoryStore history,
        string downloadDirectory,
        Func<DateTime>? utcNow = null,
        IRebootProbe? rebootProbe = null)
        {
        _rebootProbe = rebootProbe;
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _freeBytes = freeBytes ?? throw new ArgumentNullException(nameof(freeBytes));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _downloadDirectory = downloadDirectory ?? throw new ArgumentNullException(nameof(downloadDirectory));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

    /// <summary>
    /// Installs one candidate end to end: guard, download, verify, launch, confirm.
    /// </summary>
    /// <param name="candidate">The exact candidate the handler built and was approved on.</param>
    /// <param name="spec">Publisher pin, download gate, and post-install version probe.</param>
    /// <param name="proceedWithoutRestorePoint">
    /// <see langword="true"/> only after the user acknowledged installing without one.
    /// </param>
    /// <param name="progress">Coarse phase updates; <see langword="null"/> suppresses them.</param>
    /// <param name="cancellationToken">Cancels the download and the wait; never the installer process.</param>
    /// <param name="sharedRestorePoint">
    /// Result of a restore point the AMD chain already created for this same selection.
    /// Reused only while <see cref="RestorePointStep.IsFresh"/> holds, so a bundle that
    /// runs this coordinator at each step lays one baseline for the whole chain instead
    /// of a point per package.
    /// </param>
    /// <returns>The classified result; it is also appended to history.</returns>
    public async Task<DriverInstallResult> RunAsync(UpdateCandidate candidate, GuidedInstallSpec spec, bool proceedWithoutRestorePoint, IProgress<DriverInstallProgress>? progress, CancellationToken cancellationToken, RestorePointOutcome? sharedRestorePoint = null)
        {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(spec);
        DateTime started = _utcNow();
        // Starts as NotRequested so a refusal before the restore step records no restore point;
        // RestorePointStep.EnsureAsync replaces it later.
        var restore = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);
        // Stays null until the scratch path is built, so the finally block deletes nothing for
        // runs that stopped before that point.
        string? scratch = null;

        // Every exit goes through here. With record false, nothing is added to history and the
        // result carries a null entry. Detail falls back from code to detail to the restore
        // reason.
        DriverInstallResult Finish(DriverInstallStatus status, string? code, string? detail, string? toVersion = null, bool record = true)
            {
            var entry = record
                ? new DriverHistoryEntry(
                    Guid.NewGuid().ToString("N"),
                    StartedUtc: started,
                    _utcNow(),
                    Kind: InstallResults.KindOf(candidate.Source),
                    candidate.Title,
                    Vendor: candidate.Vendor,
                    FromVersion: candidate.InstalledVersion,
                    ToVersion: toVersion,
                    null,
                    null,
                    Outcome: InstallResults.OutcomeOf(status),
                    Detail: code ?? detail ?? RestorePointStep.ReasonDetail(restore),
                    restore.Status,
                    RestorePointName: restore.Name,
                    RebootRequired: status == DriverInstallStatus.SucceededRebootRequired,
                    null,
                    null)
                : null;
            if (entry is not null)
                _history.Add(entry);
            return new DriverInstallResult(status, code, detail, restore, candidate.InstalledVersion, toVersion, entry);
            }

        // Reports only when a progress sink was given.
        void Phase(DriverInstallPhase phase, int percent)
            => progress?.Report(new DriverInstallProgress(phase, percent));

        try
            {
            // Pre-flight, cheapest first, so the short-circuits below do work a user can see.
            Phase(DriverInstallPhase.Checking, 0);

            // A driver change never starts while a game runs.
            if (_gameRunning())
                return Finish(DriverInstallStatus.Refused, "game-running", null, record: false);

            // The handler already gates the download URL; this is the last line of defence
            // before the installer touches the network at all.
            if (!spec.IsOfficialUrl(candidate.DownloadUrl))
                return Finish(DriverInstallStatus.Refused, "unsupported", null, record: false);

            // Download plus extracted copy may temporarily occupy this much; the margin keeps
            // space for the installer's own writes and the restore point above it.
            long requiredBytes = (long)(candidate.SizeBytes * DiskSpaceFactor) + DiskSpaceMargin;
            // Worked example: a 1 GiB candidate needs 1 GiB × 2.2 plus 400 MiB, about 2.6 GiB
            // free. A SizeBytes of zero still needs the 400 MiB margin.
            long freeBytes = _freeBytes(_downloadDirectory);
            if (freeBytes < requiredBytes)
                return Finish(
                    DriverInstallStatus.Refused,
                    "disk-space",
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{freeBytes}/{requiredBytes}"),
                    record: false);

            // Nothing is downloaded until the user holds a rollback point, decided or declined by choice.
            Phase(DriverInstallPhase.RestorePoint, 0);
            (restore, bool needsDecision) = await RestorePointStep
                .EnsureAsync(
                    _restorePoints,
                    $"Sentinel - avant pilote {candidate.Vendor} {candidate.AvailableVersion}",
                    proceedWithoutRestorePoint,
                    sharedRestorePoint,
                    cancellationToken)
                .ConfigureAwait(false);
            // Stops without touching the network and without recording, so the caller can ask the
            // user and call again with proceedWithoutRestorePoint set.
            if (needsDecision)
                return Finish(DriverInstallStatus.RestorePointNeedsDecision, restore.Reason, null, record: false);

            // Last cancellation check before any scratch path exists. A cancel here still reaches
            // the Cancelled branch below.
            cancellationToken.ThrowIfCancellationRequested();

            // The folder is named after the source and available version, so reruns of the same
            // candidate reuse the same path, and the finally block removes it.
            scratch = Path.Combine(
                _downloadDirectory,
                $"{candidate.Source.ToString().ToLowerInvariant()}-{candidate.AvailableVersion}");
            // The file name comes from the URL path alone, so query strings and redirects do not
            // change the local name. new Uri throws on a malformed URL, and the general catch
            // turns that into InstallFailed.
            string executable = Path.Combine(
                scratch,
                Path.GetFileName(new Uri(candidate.DownloadUrl).AbsolutePath));

            // Only now does any byte leave the machine toward the vendor.
            Phase(DriverInstallPhase.Downloading, 0);
            // Download progress is forwarded as Downloading phase percentages. Any failure the
            // downloader reports comes back as an outcome, not an exception.
            DownloadOutcome download = await _downloader.DownloadAsync(
                    new Uri(candidate.DownloadUrl),
                    executable,
                    new InlineProgress<int>(percent => Phase(DriverInstallPhase.Downloading, percent)),
                    cancellationToken)
                .ConfigureAwait(false);
            // Failures from this point on are recorded, because a restore point may already exist
            // and belongs in the audit trail.
            if (!download.Success)
                return Finish(DriverInstallStatus.DownloadFailed, null, download.Error);

            Phase(DriverInstallPhase.Verifying, 0);

            // Signature and publisher first: they name the signer, and naming the signer is
            // what lets an OEM/CDN URL carry the true driver.
            InstallerVerdict verdict = _verifier.Verify(executable);
            // A signature that is not trusted stops here, before the publisher is read, so the
            // publisher check never runs on an unsigned file.
            if (!verdict.Trusted)
                return Finish(DriverInstallStatus.VerificationFailed, "signature-invalid", verdict.Error);
            // The publisher is matched as an ordinal, case-insensitive substring of the signer
            // name. A null publisher always fails.
            if (verdict.Publisher is null
                || !verdict.Publisher.Contains(spec.RequiredPublisher, StringComparison.OrdinalIgnoreCase))
                return Finish(DriverInstallStatus.VerificationFailed, "publisher-mismatch", verdict.Publisher);

            // Declared size against what the CDN served, with tolerance for transport details.
            if (candidate.SizeBytes > 0
                && Math.Abs(verdict.Bytes - candidate.SizeBytes) > candidate.SizeBytes * SizeTolerance)
                return Finish(
                    DriverInstallStatus.VerificationFailed,
                    "size-mismatch",
                    string.Create(CultureInfo.InvariantCulture, $"{verdict.Bytes}/{candidate.SizeBytes}"));

            // Verification is slow; re-check the one condition that forbids launching.
            if (_gameRunning())
                return Finish(DriverInstallStatus.Refused, "game-running", null);

            // After this check, cancellation no longer stops the installer; the token only ends
            // the wait.
            cancellationToken.ThrowIfCancellationRequested();
            Phase(DriverInstallPhase.Installing, 0);
            // Pending-file queues read before launch, so a reboot queued by this installer can be told apart.
            RebootSnapshot? before = RebootEvidence.TryRead(_rebootProbe);
            // Blocks until the installer exits or the wait is cancelled. Cancellation then
            // surfaces as OperationCanceledException.
            LaunchOutcome launch = _launcher.LaunchAndWait(executable, cancellationToken);
            // A UAC refusal is told apart from other launch failures so the caller can show a
            // distinct reason.
            if (!launch.Started)
                return Finish(
                    launch.UacRefused ? DriverInstallStatus.LaunchRefused : DriverInstallStatus.LaunchFailed,
                    launch.UacRefused ? "uac-refused" : null,
                    launch.Error);

            // The exit code alone is not evidence of a driver change: some vendor bundles
            // launch a newer sibling process and exit. Read the tree the bundle is meant to
            // upgrade, so the success toast cannot precede the installed driver.
            Phase(DriverInstallPhase.CheckingResult, 0);
            // Uses CancellationToken.None, so once the installer has run, its result is always
            // read even if the user cancelled meanwhile.
            string? installedVersion = await spec.ReadInstalledVersionAsync(CancellationToken.None).ConfigureAwait(false);
            if (DottedVersion.IsCurrent(installedVersion, candidate.AvailableVersion))
                return Finish(DriverInstallStatus.Succeeded, null, null, toVersion: installedVersion);

            // A null exit code shows as "?" in the reboot detail and as a null detail for
            // Incomplete.
            string? exitText = launch.ExitCode?.ToString(CultureInfo.InvariantCulture);
            // A reboot counts only if new pending-file entries appeared since the snapshot taken
            // before launch. With no probe, the result is Incomplete rather than a claimed reboot.
            bool rebootPending = RebootEvidence.QueuedSince(_rebootProbe, before);
            return rebootPending
                ? Finish(
                    DriverInstallStatus.SucceededRebootRequired,
                    null,
                    $"reboot-pending-files; installer-exit: {exitText ?? "?"}",
                    toVersion: installedVersion)
                : Finish(DriverInstallStatus.Incomplete, null, exitText, toVersion: installedVersion);
            }
        catch (OperationCanceledException)
            {
            // A cancelled run is recorded only if a restore point was created or knowingly
            // skipped. A cancel during the pre-flight checks leaves no history.
            return Finish(
                DriverInstallStatus.Cancelled,
                null,
                null,
                record: restore.Status is RestorePointStatus.Created or RestorePointStatus.Skipped);
            }
        catch (Exception ex)
            {
            // GetBaseException unwraps aggregated or nested exceptions, so history shows the root
            // message.
            return Finish(DriverInstallStatus.InstallFailed, null, ex.GetBaseException().Message);
            }
        finally
            {
            // Runs on every exit path, including refusals, where scratch is still null and nothing
            // is deleted.
            DeleteDirectory(scratch);
            }
        }

    /// <summary>Best-effort scratch cleanup; a locked file never masks the install result.</summary>
    /// <param name="directory">Scratch directory, or <see langword="null"/>.</param>
    private static void DeleteDirectory(string? directory)
        {
        // Null means the run stopped before a scratch folder was named.
        if (directory is null)
            return;
        try
            {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
            }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            // Left for the next per-category cleanup pass; not a failure of the install.
            }
        }
    }
