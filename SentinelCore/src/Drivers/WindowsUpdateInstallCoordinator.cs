/*
 * Installs a driver update offered by Windows Update and returns a result describing the attempt.
 * RunAsync refuses while a game is running or when the offer has no update id. It then gets a
 * restore point, either reusing the shared one or creating one, and starts a job. The job is
 * polled every two seconds until it finishes or 45 minutes pass, and on success the installed
 * version is read back from a fresh inventory. Every exit goes through the local Result function,
 * which maps the status to a history outcome and, when asked, adds a history entry using the
 * restore and jobId values current at that moment.
 */
using System.Globalization;
using System.Runtime;
using System.Security.Cryptography;

namespace Sentinel.Core.Drivers;

/// <summary>A Windows Update job as the client sees it.</summary>
/// <param name="Error">What the service says went wrong, when it knows — and it does not always.</param>
/// <param name="StartedUtc">When the job started running.</param>
/// <param name="EndedUtc">When it stopped running; nil while it is still going.</param>
public sealed record WindowsUpdateJobState(
    string JobId, string Phase, int Percent, bool Finished, bool Succeeded,
    bool RebootRequired, string? ErrorCode, string? Error, DateTime StartedUtc, DateTime? EndedUtc);

/// <summary>
/// Installs a driver offered by Windows Update under a restore point, follows the job until it
/// finishes and records the attempt in the driver history.
/// </summary>
public sealed class WindowsUpdateInstallCoordinator
{
    /// <summary>
    /// The job is polled this often. The 45-minute cap is counted from when the job starts, not
    /// from when RunAsync was entered.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(45);

    private readonly IRestorePointClient _restorePoints;
    private readonly IWindowsUpdateInstallClient _client;
    private readonly IDriverSource _drivers;
    private readonly Func<bool> _gameRunning;
    private readonly DriverHistoryStore _history;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Waits between polls. It can be injected so the loop runs without real waiting, and it
    /// defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public WindowsUpdateInstallCoordinator(
        IRestorePointClient restorePoints, IWindowsUpdateInstallClient client, IDriverSource drivers,
        Func<bool> gameRunning, DriverHistoryStore history,
        Func<DateTime>? utcNow = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <param name="sharedRestorePoint">The one a fix is making for its whole plan.</param>
    public async Task<DriverInstallResult> RunAsync(
        DriverEntry? entry, DriverUpdateOffer offer, bool proceedWithoutRestorePoint,
        IProgress<DriverInstallProgress>? progress, CancellationToken cancellationToken,
        RestorePointOutcome? sharedRestorePoint = null)
    {
        ArgumentNullException.ThrowIfNull(offer);

        var started = _utcNow();
        var restore = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);
        // The device name falls back from the inventory entry's name to the offer's model and then
        // its title. The vendor falls back to an empty string.
        var deviceName = entry?.Name ?? offer.Model ?? offer.Title;
        var vendor = entry?.Vendor ?? offer.Manufacturer ?? string.Empty;
        // Stays null until the service accepts the job. The cancellation handler uses it to decide
        // whether the attempt is worth recording, and it is stored on the history entry.
        string? jobId = null;

        DriverInstallResult Result(DriverInstallStatus status, string? code, string? detail,
            string? toVersion = null, bool record = true)
        {
            // Refused and RestorePointNeedsDecision both count as Refused in the history.
            // InstallFailed and any status not listed here become Failed.
            var outcome = status switch
            {
                DriverInstallStatus.Succeeded => DriverOperationOutcome.Succeeded,
                DriverInstallStatus.SucceededRebootRequired => DriverOperationOutcome.SucceededRebootRequired,
                DriverInstallStatus.Cancelled => DriverOperationOutcome.Cancelled,
                DriverInstallStatus.Incomplete => DriverOperationOutcome.Incomplete,
                DriverInstallStatus.Refused or DriverInstallStatus.RestorePointNeedsDecision => DriverOperationOutcome.Refused,
                _ => DriverOperationOutcome.Failed,
            };
            DriverHistoryEntry? history = null;
            if (record)
            {
                // The history detail is the code if present, otherwise the detail text. If both
                // are null, it uses the restore-point reason, but only when the restore point was
                // Unavailable or Failed and a reason was given.
                history = new DriverHistoryEntry(
                    Id: Guid.NewGuid().ToString("N"), StartedUtc: started, EndedUtc: _utcNow(),
                    Kind: DriverOperationKind.WindowsUpdate, DeviceName: deviceName, Vendor: vendor,
                    FromVersion: entry?.Version, ToVersion: toVersion, entry?.InfName,
                    null, Outcome: outcome,
                    code ?? detail ?? RestorePointStep.ReasonDetail(restore),
                    restore.Status, RestorePointName: restore.Name,
                    RebootRequired: status == DriverInstallStatus.SucceededRebootRequired,
                    null, jobId);
                _history.Add(history);
            }

            return new DriverInstallResult(status, code, detail, restore, entry?.Version, toVersion, history);
        }

        try
        {
            progress?.Report(new DriverInstallProgress(DriverInstallPhase.Checking, 0));
            if (_gameRunning())
            {
                // Refusals made before any work are returned without a history entry.
                return Result(DriverInstallStatus.Refused, "game-running", null, record: false);
            }

            var updateId = offer.UpdateId;
            if (string.IsNullOrWhiteSpace(updateId))
            {
                return Result(DriverInstallStatus.Refused, "not-found", null, record: false);
            }

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.RestorePoint, 0));
            (restore, var needsDecision) = await RestorePointStep.EnsureAsync(
                    _restorePoints, "Sentinel - avant pilote " + Truncate(offer.Title, 120),
                    proceedWithoutRestorePoint, sharedRestorePoint, cancellationToken)
                .ConfigureAwait(false);
            // No restore point was made and the caller did not agree to go on without one. The
            // attempt stops here, unrecorded, so the user can be asked.
            if (needsDecision)
            {
                return Result(DriverInstallStatus.RestorePointNeedsDecision, restore.Reason, null, record: false);
            }

            var (id, refusal) = await _client.StartAsync(new Identifier<string>(updateId), cancellationToken).ConfigureAwait(false);
            if (id is null)
            {
                // Only "game-running" and "busy" count as refusals. Any other refusal text, or
                // none at all, is an install failure, and a null refusal becomes
                // "service-unavailable".
                var status = refusal is "game-running" or "busy"
                    ? DriverInstallStatus.Refused : DriverInstallStatus.InstallFailed;
                var code = refusal ?? "service-unavailable";
                // The failure is recorded only when the restore step actually passed. A shared
                // restore outcome with any other status returns without a history entry.
                var restoreStepPassed = restore.Status is RestorePointStatus.Created or RestorePointStatus.Skipped;
                return Result(status, code, null, record: restoreStepPassed);
            }

            jobId = id;
            var deadline = _utcNow() + MaximumDuration;
            WindowsUpdateJobState? state = null;
            // If a status call returns null, nothing was heard this round and polling simply
            // continues.
            while (_utcNow() < deadline)
            {
                state = await _client.GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);

                if (state is not null)
                {
                    // A phase of exactly "Downloading" is reported as downloading. Every other
                    // phase is reported as installing.
                    progress?.Report(new DriverInstallProgress(
                        state.Phase == "Downloading" ? DriverInstallPhase.Downloading : DriverInstallPhase.Installing,
                        state.Percent));
                    if (state.Finished)
                    {
                        break;
                    }
                }

                // With the default Task.Delay, cancelling throws an exception derived from
                // OperationCanceledException, which the Cancelled branch below catches.
                await _delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }

            // Either the deadline passed before the job finished, or no status was ever received.
            // Both cases are recorded as a failure.
            if (state is null || !state.Finished)
            {
                return Result(DriverInstallStatus.InstallFailed, "service-unavailable",
                    null, record: true);
            }

            if (!state.Succeeded)
            {
                // The service's error code can be null. In that case the history falls back to the
                // error text.
                return Result(DriverInstallStatus.InstallFailed, state.ErrorCode, state.Error, record: true);
            }

            progress?.Report(new DriverInstallProgress(DriverInstallPhase.CheckingResult, 0));
            // The inventory is read on the thread pool. When there is no entry, or no matching
            // device is found, the offer's version date in year-month-day form stands in as the
            // new version.
            var installed = entry is null ? null : await Task.Run(() => ReadInstalledVersion(entry)).ConfigureAwait(false);
            return Result(
                state.RebootRequired ? DriverInstallStatus.SucceededRebootRequired : DriverInstallStatus.Succeeded,
                null,
                null,
                installed ?? offer.VersionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (OperationCanceledException)
        {
            // A cancellation is recorded only once a job has been started.
            return Result(DriverInstallStatus.Cancelled, null, null,
                record: jobId is not null);
        }
        catch (Exception exception)
        {
            // Any other exception is recorded, carrying the innermost exception's message.
            return Result(DriverInstallStatus.InstallFailed, null, exception.GetBaseException().Message,
                record: true);
        }
    }

    /// <summary>
    /// Rebuilds the inventory and returns the version of the first device whose name and vendor
    /// match, ignoring case. It returns null when none matches.
    /// </summary>
    private string? ReadInstalledVersion(DriverEntry entry)
    {
        var inventory = DriverInventory.Build(_drivers.Read(), _utcNow());
        return inventory.Entries.FirstOrDefault(candidate =>
                candidate.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase) &&
                candidate.Vendor.Equals(entry.Vendor, StringComparison.OrdinalIgnoreCase))?.Version;
    }

    /// <summary>
    /// Keeps only the first length characters. RunAsync uses this to cap the offer title at 120
    /// characters in the restore-point description.
    /// </summary>
    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];
}
