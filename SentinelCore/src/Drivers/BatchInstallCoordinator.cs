using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sentinel.Core.Drivers;

/// <summary>What a batch did, candidate by candidate.</summary>
public sealed record BatchResult(
    IReadOnlyList<BatchItemResult> Items,
    RestorePointOutcome RestorePoint,
    BatchStop Stop,
    string? StopReason)
{
    /// <summary>How many candidates installed without issue.</summary>
    public int Succeeded => Items.Count(item => item.Result is { Success: true });

    /// <summary>How many came after the one that stopped the batch.</summary>
    public int NotStarted => Items.Count(item => item.Result is null);
}

/// <summary>
/// Runs several candidates one after the other — the path behind "Download and install
/// N available updates".
/// </summary>
/// <remarks>
/// Each candidate goes through the same installer as a single one, so its own
/// prerequisites — processes closed, free space, verdict, baseline — are rechecked at
/// the moment it is 'its' turn: the scan a selection came from is not trusted.
/// Before the first, <b>one</b> restore point covers the whole
/// batch, and every candidate runs on 'live' media so nothing re-creates it
/// (UPSTREAM's <c>-NoRestore</c>). A refusal that is not the game's stops only that
/// candidate; the game stops the batch.
/// </remarks>
public sealed class BatchInstallCoordinator
{
    private readonly ICandidateInstaller _installer;
    private readonly IRestorePointClient _restorePoints;
    private readonly Func<bool> _gameRunning;

    public BatchInstallCoordinator(
        ICandidateInstaller installer, IRestorePointClient restorePoints, Func<bool> gameRunning)
    {
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
    }

    /// <summary>
    /// The order the batch runs in: Microsoft's catalogue first (the vendor-neutral base a
    /// vendor package sits on), vendor apps last (they may reboot and their window may
    /// take over). Winget last among packages — only a graphics package there needs the
    /// downloader's own chain, and it is the slowest. Stable within a rank, so the
    /// selection order is kept.
    /// </summary>
    public static IReadOnlyList<UpdateCandidate> InOrder(IEnumerable<UpdateCandidate> candidates) =>
        candidates
            .Select((candidate, index) => (Candidate: candidate, Index: index))
            .OrderBy(item => Rank(item.Candidate))
            .ThenBy(item => item.Index)
            .Select(item => item.Candidate)
            .ToArray();

    /// <summary>Cuts a text to at most the given length.</summary>
    private static string Truncate(string text, int length) =>
        text.Length > length ? text[..length] : text;

    /// <summary>
    /// A lower rank runs earlier; InOrder breaks ties by selection index, so two Winget packages
    /// ranked 2 keep the order the user picked them in.
    /// </summary>
    private static int Rank(UpdateCandidate candidate) => candidate.Source switch
    {
        CandidateSource.MicrosoftCatalog => 0,
        CandidateSource.WindowsUpdate => 1,

        // Every AMD package is graphics: the Winget graphics chain takes over the screen,
        // and an AMD driver installer — fire-and-forget and not silent — can
        // leave its own window up where that chain waits for the process to end, which
        // would stall the whole batch on a dialog the user may never see.
        CandidateSource.Winget => WingetDriverPackages.IsInteractive(candidate.PackageId) ? 3 : 2,
        CandidateSource.Amd => 3,

        // No Nvidia installer exists; the refusal surfaces per candidate and the batch
        // carries on — the same rule as the AMD part of "Tout installer".
        _ => 4,
    };

    /// <summary>Installs each candidate, in order, behind a single restore point.</summary>
    /// <param name="candidates">The pending ones, in selection order.</param>
    /// <param name="proceedWithoutRestorePoint">
    /// The user's "this once" answer to a refused restore point; false stops the batch at
    /// the first candidate with <see cref="BatchStop.RestorePointNeedsDecision"/>.
    /// </param>
    /// <param name="progress">Where the current candidate and its inner stage are reported.</param>
    /// <param name="cancellationToken">Stops between two candidates, and inside one.</param>
    public async Task<BatchResult> RunAsync(
        IReadOnlyList<UpdateCandidate> candidates,
        bool proceedWithoutRestorePoint,
        IProgress<BatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        var ordered = InOrder(candidates);
        var items = new List<BatchItemResult>();
        // Reported whenever no restore point was attempted: an empty batch, a game already
        // running, or a cancel during the restore step.
        var none = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);

        // An empty selection returns at once, before the game check and without any restore point.
        if (ordered.Count == 0)
        {
            return new BatchResult(items, none, BatchStop.None, null);
        }

        // Every candidate from index from onward gets a null result, so Items always holds one
        // entry per ordered candidate and NotStarted counts exactly the ones the stop cut off.
        BatchResult Finish(BatchStop stop, string? reason, RestorePointOutcome restore, int from)
        {
            for (var start = from; start < ordered.Count; start++)
            {
                items.Add(new BatchItemResult(ordered[start], null));
            }

            return new BatchResult(items, restore, stop, reason);
        }

        if (_gameRunning())
        {
            return Finish(BatchStop.GameRunning, "game-running", none, 0);
        }

        // One restore point for the whole batch, before the first package.
        var first = ordered[0];
        progress?.Report(new BatchProgress(0, ordered.Count, first, new DriverInstallProgress(DriverInstallPhase.RestorePoint, 0)));

        RestorePointOutcome restorePoint;
        try
        {
            // A single update is named in the description, with its title cut to 120 characters; a
            // batch of, say, 5 gives "avant 5 mises à jour de pilotes".
            var descriptionBase = ordered.Count == 1
                ? $"Sentinel - avant pilote {Truncate(first.Title, 120)} {first.AvailableVersion}"
                : $"Sentinel - avant {ordered.Count} mises à jour de pilotes";

            var (outcome, decisionNeeded) = await RestorePointStep
                .EnsureAsync(_restorePoints, descriptionBase, proceedWithoutRestorePoint, null, cancellationToken)
                .ConfigureAwait(false);

            // Without the user's "this once" answer, nothing is installed and every candidate is
            // listed as not started, alongside the refused outcome that asks for the decision.
            if (decisionNeeded)
            {
                return Finish(BatchStop.RestorePointNeedsDecision, outcome.Reason, outcome, 0);
            }

            restorePoint = outcome;
        }
        catch (OperationCanceledException)
        {
            return Finish(BatchStop.Cancelled, null, none, 0);
        }

        for (var index = 0; index < ordered.Count; index++)
        {
            var candidate = ordered[index];

            // Checked before each candidate, so a cancel that arrives after one install completes
            // stops the batch before the next one begins.
            if (cancellationToken.IsCancellationRequested)
            {
                return Finish(BatchStop.Cancelled, null, restorePoint, index);
            }

            // Rechecked before every candidate because a game can start during an earlier install;
            // the check before the restore point covers only the first.
            if (_gameRunning())
            {
                return Finish(BatchStop.GameRunning, "game-running", restorePoint, index);
            }

            // Copied so the progress lambda reports the position of its own candidate rather than
            // whatever index holds when a late report arrives.
            var position = index;

            DriverInstallResult result;
            try
            {
                // runFromLiveMedia is always true and the batch's restore outcome is passed in, so
                // no candidate creates a restore point of its own.
                result = await _installer.InstallAsync(
                    candidate,
                    runFromLiveMedia: true,
                    new InlineProgress<DriverInstallProgress>(step => progress?.Report(
                        new BatchProgress(position, ordered.Count, candidate, step))),
                    restorePoint,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Finish(BatchStop.Cancelled, null, restorePoint, index);
            }
            catch (Exception exception)
            {
                result = new DriverInstallResult(
                    DriverInstallStatus.InstallFailed,
                    null,
                    exception.GetBaseException().Message,
                    restorePoint,
                    candidate.InstalledVersion);
            }

            items.Add(new BatchItemResult(candidate, result));

            // A candidate that ended as cancelled is recorded first; Finish then starts at index +
            // 1 so it is not listed twice, once with a result and once as not started.
            if (result.Status == DriverInstallStatus.Cancelled)
            {
                return Finish(BatchStop.Cancelled, null, restorePoint, index + 1);
            }

            // Only the game refusal stops the batch; any other refusal or failure stays on its own
            // candidate and the loop moves on to the next one.
            if (result.Status == DriverInstallStatus.Refused &&
                result.ReasonCode == "game-running")
            {
                return Finish(BatchStop.GameRunning, "game-running", restorePoint, index + 1);
            }
        }

        return new BatchResult(items, restorePoint, BatchStop.None, null);
    }
}
