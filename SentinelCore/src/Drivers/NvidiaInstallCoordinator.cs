using System.Globalization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// What launching the installer produced: whether it started, its exit code,
/// whether the elevation prompt was refused, and any error.
/// </summary>
public sealed record LaunchOutcome(bool Started, int? ExitCode, bool UacRefused, string Error);

/// <summary>
/// The full safe install for Nvidia: re-verify against NVIDIA's current metadata,
/// require a restore point, download, verify Authenticode, check disk space, run
/// while no game holds the GPU, then prove the version actually
/// changed. Everything that can refuse does so before anything is installed.
/// </summary>
public sealed class NvidiaInstallCoordinator
{
    /// <summary>The publisher the Authenticode chain must name.</summary>
    public const string RequiredPublisher = "NVIDIA Corporation";

    // The installer is extracted next to itself, and the display driver package
    // is several times its own size while it unpacks. A two-and-a-bit factor
    // rather than a hardcoded byte count, so a future driver that is larger
    // still fits.
    private const double DiskSpaceFactor = 2.2;
    private const long DiskSpaceMargin = 400L << 20; // 400 MiB

    // Anything within 10% of the published size is the same file measured
    // differently.
    private const double SizeTolerance = 0.10;

    /// <summary>
    /// All dependencies except the reboot probe are required; the constructor throws
    /// ArgumentNullException for a null one.
    /// </summary>
    private readonly IVendorDriverSource _source;
    private readonly IRestorePointClient _restorePoints;
    private readonly IInstallerDownloader _downloader;
    private readonly IInstallerVerifier _verifier;
    private readonly IInstallerLauncher _launcher;
    private readonly IDriverSource _drivers;
    private readonly Func<bool> _gameRunning;
    private readonly Func<string, long> _freeBytes;
    private readonly DriverHistoryStore _history;
    private readonly Func<DateTime> _utcNow;
    private readonly string _downloadDirectory;
    private readonly IRebootProbe? _rebootProbe;

    public NvidiaInstallCoordinator(
        IVendorDriverSource source,
        IRestorePointClient restorePoints,
        IInstallerDownloader downloader,
        IInstallerVerifier verifier,
        IInstallerLauncher launcher,
        IDriverSource drivers,
        Func<bool> gameRunning,
        Func<string, long> freeBytes,
        DriverHistoryStore history,
        string downloadDirectory,
        Func<DateTime>? utcNow = null,
        IRebootProbe? rebootProbe = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _freeBytes = freeBytes ?? throw new ArgumentNullException(nameof(freeBytes));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _downloadDirectory = downloadDirectory ?? throw new ArgumentNullException(nameof(downloadDirectory));
        // The clock is injectable; it defaults to the system UTC time.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _rebootProbe = rebootProbe;
    }

    /// <summary>
    /// The steps run in order and each can stop the run: game check, vendor support, lookup, disk
    /// space, restore point, download, signature, publisher, size, game check again, launch, then a
    /// fresh inventory read. Nothing runs the installer before all refusals have had their chance.
    /// </summary>
    public async Task<DriverInstallResult> RunAsync(
        DriverEntry entry,
        string version,
        DriverOperationKind kind,
        bool proceedWithoutRestorePoint,
        IProgress<DriverInstallProgress>? progress,
        CancellationToken cancellationToken,
        RestorePointOutcome? sharedRestorePoint = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Taken before any check, so StartedUtc spans lookup, download and install.
        var started = _utcNow();
        var restore = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);
        DriverInstallResult Record(
            DriverInstallStatus status,
            string? code,
            string? detail,
            string? toVersion = null,
            bool record = true)
        {
            // Each install status is folded onto a history outcome. Download, verification, launch
            // and install failures all become Failed, and a restore-point decision counts as
            // Refused.
            var outcome = status switch
            {
                DriverInstallStatus.Succeeded => DriverOperationOutcome.Succeeded,
                DriverInstallStatus.SucceededRebootRequired => DriverOperationOutcome.SucceededRebootRequired,
                DriverInstallStatus.Cancelled => DriverOperationOutcome.Cancelled,
                DriverInstallStatus.Incomplete => DriverOperationOutcome.Incomplete,
                DriverInstallStatus.Refused or DriverInstallStatus.RestorePointNeedsDecision => DriverOperationOutcome.Refused,
                _ => DriverOperationOutcome.Failed,
            };

            DriverHistoryEntry? historyEntry = null;
            if (record)
            {
                historyEntry = new DriverHistoryEntry(
                    Id: Guid.NewGuid().ToString("N"),
                    StartedUtc: started,
                    _utcNow(),
                    Kind: kind,
                    entry.Name,
                    Vendor: entry.Vendor,
                    FromVersion: entry.Version,
                    ToVersion: toVersion,
                    entry.InfName,
                    null,
                    Outcome: outcome,
                    code ?? detail ?? RestorePointStep.ReasonDetail(restore),
                    restore.Status,
                    RestorePointName: restore.Name,
                    status == DriverInstallStatus.SucceededRebootRequired);
                _history.Add(historyEntry);
            }

            // A result is returned even when nothing is recorded. HistoryEntry is then null.
            return new DriverInstallResult(status, code, detail, restore, entry.Version, toVersion, historyEntry);
        }

        progress?.Report(new DriverInstallProgress(DriverInstallPhase.Checking, 0));

        // Refuse during play before anything else: every later step touches the
        // GPU, and an aborted install inside a game is the worse failure.
        if (_gameRunning())
        {
            // Early refusals pass record: false. History only holds attempts that got as far as a
            // restore point, or tried to.
            return Record(DriverInstallStatus.Refused, "game-running", null, record: false);
        }

        if (!_source.Handles(entry))
        {
            return Record(DriverInstallStatus.Refused, "unsupported", null, record: false);
        }

        VendorDriverOffer? offer = null;
        string? downloadDir = null;

        try
        {
            // 1. NVIDIA's own current answer, never a remembered URL.
            var lookup = await _source.LookupAsync(entry, version, cancellationToken).ConfigureAwait(false);
            if (lookup.Status == VendorLookupStatus.Cancelled)
            {
                return Record(DriverInstallStatus.Cancelled, null, null, record: false);
            }

            if (lookup.Status != VendorLookupStatus.Found || lookup.Offer is null)
            {
                // NotFound means the requested version is no longer published, so it is Incomplete
                // with "version-changed". Any other lookup failure is a plain Failed carrying the
                // source's error.
                return Record(
                    lookup.Status == VendorLookupStatus.NotFound
                        ? DriverInstallStatus.Incomplete
                        : DriverInstallStatus.SourceFailed,
                    lookup.Status == VendorLookupStatus.NotFound ? "version-changed" : null,
                    lookup.Error,
                    record: false);
            }

            offer = lookup.Offer;

            // The published version must still be the one that was offered; a
            // catalogue that moved on between the scan and the install would
            // silently install something nobody compared against.
            if (offer.Version != version)
            {
                return Record(DriverInstallStatus.Refused, "version-changed", offer.Version, record: false);
            }

            // 2. Space for the installer next to its own extraction.
            var needed = (long)(offer.SizeBytes * DiskSpaceFactor) + DiskSpaceMargin;
            var free = _freeBytes(_downloadDirectory);
            if (free < needed)
            {
                return Record(
                    DriverInstallStatus.Incomplete,
                    "disk-space",
                    string.Create(CultureInfo.InvariantCulture, $"{free}/{needed}"),
                    record: false);
            }

            // 3. A restore point BEFORE anything changes.
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.RestorePoint, 0));
            var (outcome, mustStop) = await RestorePointStep.EnsureAsync(
                _restorePoints,
                $"Sentinel - avant pilote {offer.Vendor} {offer.Version}",
                proceedWithoutRestorePoint,
                sharedRestorePoint,
                cancellationToken).ConfigureAwait(false);
            restore = outcome;

            if (mustStop)
            {
                // Not recorded, so the caller can ask and rerun the call. In history it would map
                // to Refused.
                return Record(DriverInstallStatus.RestorePointNeedsDecision, restore.Reason, null, record: false);
            }

            // A cancel caught from here on is recorded, because restore is now Created or Skipped.
            cancellationToken.ThrowIfCancellationRequested();

            // 4. Download into an owned directory.
            downloadDir = Path.Combine(_downloadDirectory, "nvidia-" + offer.Version);
            // The file name is taken from the URL path, so the installer keeps the name the vendor
            // published.
            var fileName = Path.GetFileName(new Uri(offer.DownloadUrl).AbsolutePath);
            var installerPath = Path.Combine(downloadDir, fileName);

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Downloading, 0));
            var downloaded = await _downloader.DownloadAsync(
                new Uri(offer.DownloadUrl),
                installerPath,
                new InlineProgress<int>(percent => progress?.Report(new DriverInstallProgress(DriverInstallPhase.Downloading, percent))),
                cancellationToken).ConfigureAwait(false);

            if (!downloaded.Success)
            {
                return Record(DriverInstallStatus.DownloadFailed, null, downloaded.Error);
            }

            // 5. Authenticode first, before executing anything it hands us.
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Verifying, 0));
            var verdict = _verifier.Verify(installerPath);
            if (!verdict.Trusted)
            {
                return Record(DriverInstallStatus.VerificationFailed, "signature-invalid", verdict.Error);
            }

            // The publisher is matched by case-insensitive containment, so a subject that holds
            // extra text around the required name still passes. A null publisher always fails.
            if (verdict.Publisher is null
                || !verdict.Publisher.Contains(RequiredPublisher, StringComparison.OrdinalIgnoreCase))
            {
                return Record(DriverInstallStatus.VerificationFailed, "publisher-mismatch", verdict.Publisher);
            }

            // SizeBytes of zero or less skips the size check. Otherwise the file may differ from
            // the published size by up to 10% either way: for 800,000,000 published bytes,
            // anything from 720,000,000 to 880,000,000 passes.
            if (offer.SizeBytes > 0 && Math.Abs(verdict.Bytes - offer.SizeBytes) > offer.SizeBytes * SizeTolerance)
            {
                return Record(
                    DriverInstallStatus.VerificationFailed,
                    "size-mismatch",
                    string.Create(CultureInfo.InvariantCulture, $"{verdict.Bytes}/{offer.SizeBytes}"));
            }

            // 6. And check again now: a game that launched during the download
            //    must not get an installer thrown at its GPU.
            if (_gameRunning())
            {
                return Record(DriverInstallStatus.Refused, "game-running", null);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // 7. Run it.
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Installing, 0));

            // Reboot queue evidence is taken BEFORE the installer runs, then
            // compared against it afterwards - a reboot that was already pending
            // before this driver was involved is not evidence about this driver.
            var rebootBefore = RebootEvidence.TryRead(_rebootProbe);
            // This blocks the calling thread until the installer exits or is cancelled.
            var run = _launcher.LaunchAndWait(installerPath, cancellationToken);
            if (!run.Started)
            {
                return run.UacRefused
                    ? Record(DriverInstallStatus.LaunchRefused, "uac-refused", run.Error)
                    : Record(DriverInstallStatus.LaunchFailed, null, run.Error);
            }

            // 8. Prove the adapter reports the published version now - a zero
            //    exit is not proof, so the inventory is read afresh.
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.CheckingResult, 0));
            // CancellationToken.None is used because the installer has already run, and its result
            // must be read even if the caller cancelled meanwhile.
            var after = await Task.Run(() => ReadInstalledVersion(entry), CancellationToken.None).ConfigureAwait(false);
            // A missing adapter entry, an unparsable version or any difference from the published
            // version all fall through to the reboot check below.
            if (after is not null
                && NvidiaVersion.TryFromWindowsVersion(after, out var onAdapter)
                && NvidiaVersion.TryCompare(onAdapter, offer.Version, out var delta)
                && delta == 0)
            {
                return Record(DriverInstallStatus.Succeeded, null, null, after);
            }

            // The adapter has not yet changed over to the new driver: a reboot
            // queued since the launch is the stronger explanation than "incomplete".
            return RebootEvidence.QueuedSince(_rebootProbe, rebootBefore)
                ? Record(DriverInstallStatus.SucceededRebootRequired, null, "reboot-pending-files; installer-exit: " + (run.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"), after)
                : Record(DriverInstallStatus.Incomplete, null, run.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture), after);
        }
        catch (OperationCanceledException)
        {
            // A cancel is written to history only once a restore point was created or skipped,
            // because only then has the system been changed. Cancels during lookup or the
            // restore-point step leave no entry.
            var restoreStepPassed = restore.Status is RestorePointStatus.Created or RestorePointStatus.Skipped;
            // The cancel result still carries whatever restore-point outcome was reached, so the
            // caller can report it.
            return Record(DriverInstallStatus.Cancelled, null, null, record: restoreStepPassed);
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost message, so wrapped exceptions show their root
            // cause.
            return Record(DriverInstallStatus.InstallFailed, null, exception.GetBaseException().Message);
        }
        finally
        {
            // The downloaded installer is deleted once a result is recorded.
            DeleteDownload(downloadDir);
        }
    }

    /// <summary>The version Windows reports for this adapter right now, for the
    /// before/after comparison the installer's exit value is never trusted as.</summary>
    private string? ReadInstalledVersion(DriverEntry entry)
    {
        var snapshot = _drivers.Read();
        var inventory = DriverInventory.Build(snapshot, _utcNow());
        // The first adapter with the same name and vendor (ignoring case) is used. It returns null
        // if none is listed now.
        return inventory.Entries.FirstOrDefault(candidate =>
            candidate.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)
            && candidate.Vendor.Equals(entry.Vendor, StringComparison.OrdinalIgnoreCase))?.Version;
    }

    private static void DeleteDownload(string? directory)
    {
        if (directory is null)
        {
            return;
        }

        try
        {
            if (Directory.Exists(directory))
            {
                // The recursive delete also removes any extracted files left next to the
                // installer.
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked installer file stays inside the owned download directory.
        }
    }
}
