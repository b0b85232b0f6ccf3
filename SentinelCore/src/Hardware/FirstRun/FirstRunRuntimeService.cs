/*
 * Wraps a first-run coordinator so a host can evaluate the existing setup, run the full workflow
 * in the background, poll its status and stop it. All mutable state is guarded by one lock: public
 * methods change it under the lock, release the lock before awaiting the coordinator, and
 * GetStatus copies the state into a snapshot. Evaluation and the workflow exclude each other, so
 * neither starts while the other is in progress. StopAsync cancels a lifetime token linked into
 * both operations and waits for the background task. After that, EvaluateAsync and Start throw,
 * and DisposeAsync stops the service before disposing the token sources and the coordinator.
 */
using System.Collections.Concurrent;
using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.FirstRun;

public sealed class FirstRunRuntimeService : IAsyncDisposable
{
    private readonly SentinelFirstRunCoordinator _coordinator;
    private readonly Func<DateTime> _utcNow;
    private readonly object _sync = new();
    /// <summary>
    /// Cancelled once by StopAsync and linked into every evaluation and workflow token, so stopping
    /// cancels whichever operation is running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Stays assigned after the workflow finishes, so "active" means only that this task has not
    /// completed.
    /// </summary>
    private Task? _workflowTask;
    private CancellationTokenSource? _workflowCancellation;
    private FirstRunRuntimeState _runtimeState;
    private FirstRunProgress _progress;
    private FirstRunResultSummary? _lastResult;
    /// <summary>
    /// Null means still undecided: it stays null until an evaluation or workflow result sets it,
    /// unless the persisted hardware state already forces true.
    /// </summary>
    private bool? _requiresFirstRunUi;
    private HardwareCheckupState _hardwareIdentityState;
    private string? _error;
    private DateTime _updatedAtUtc;
    /// <summary>
    /// True for the whole of EvaluateAsync, so Start reports AlreadyRunning instead of launching
    /// the workflow alongside it.
    /// </summary>
    private bool _evaluating;
    private bool _stopping;
    private bool _disposed;

    public FirstRunRuntimeService(
        SentinelFirstRunCoordinator coordinator,
        Func<DateTime>? utcNow = null)
    {
        _coordinator = coordinator
            ?? throw new ArgumentNullException(nameof(coordinator));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _hardwareIdentityState = coordinator.GetPersistedHardwareState();
        // Any persisted state other than Valid requires the first-run UI up front. A Valid state
        // leaves the answer to a later evaluation.
        _requiresFirstRunUi = _hardwareIdentityState != HardwareCheckupState.Valid
            ? true
            : null;
        _runtimeState = FirstRunRuntimeState.Initialized;
        _progress = new FirstRunProgress(
            FirstRunState.NotStarted,
            0,
            "Initialisation de Sentinel...",
            false);
        _updatedAtUtc = GetUtcNow();
    }

    public FirstRunRuntimeSnapshot GetStatus()
    {
        // Building the snapshot under the lock keeps its fields consistent with one another.
        lock (_sync)
            return SnapshotUnsafe();
    }

    public async Task<FirstRunEvaluationResult> EvaluateAsync(
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            ThrowIfUnavailable();

            // EvaluateAsync throws when an operation is already active, whereas Start returns an
            // AlreadyRunning response instead.
            if (_evaluating || IsWorkflowActiveUnsafe())
                throw new InvalidOperationException(
                    "Une opération First Run est déjà active.");

            _evaluating = true;
            _runtimeState = FirstRunRuntimeState.Evaluating;
            _progress = new FirstRunProgress(
                FirstRunState.CheckingExistingState,
                3,
                "Vérification de la configuration existante...",
                false);
            _updatedAtUtc = GetUtcNow();
        }

        // Either the caller's token or StopAsync cancels the coordinator call.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetime.Token);
        try
        {
            var result = await _coordinator
                .EvaluateAsync(linked.Token)
                .ConfigureAwait(false);

            lock (_sync)
            {
                _requiresFirstRunUi = result.RequiresFirstRunUi;
                _hardwareIdentityState = result.HardwareIdentityState;
                // Only the first error is kept. It is null when the result has no errors.
                _error = result.Errors.FirstOrDefault();
                _runtimeState = FirstRunRuntimeState.Initialized;
                // If a quick check ran, the stage becomes RunningQuickCheck at 5. Otherwise it
                // stays at CheckingExistingState at 3.
                _progress = new FirstRunProgress(
                    result.QuickCheckStatus.HasValue
                        ? FirstRunState.RunningQuickCheck
                        : FirstRunState.CheckingExistingState,
                    result.QuickCheckStatus.HasValue ? 5 : 3,
                    result.QuickCheckStatus.HasValue
                        ? "Vérification rapide du matériel..."
                        : "Vérification de la configuration existante...",
                    false);
                _updatedAtUtc = GetUtcNow();
            }

            return result;
        }
        finally
        {
            // Also runs when the coordinator throws, so a failed or cancelled evaluation does not
            // leave the state stuck at Evaluating.
            lock (_sync)
            {
                _evaluating = false;
                if (_runtimeState == FirstRunRuntimeState.Evaluating)
                    _runtimeState = FirstRunRuntimeState.Initialized;
                _updatedAtUtc = GetUtcNow();
            }
        }
    }

    public FirstRunStartResponse Start()
    {
        CancellationToken token;
        lock (_sync)
        {
            ThrowIfUnavailable();
            if (_evaluating || IsWorkflowActiveUnsafe())
                return new FirstRunStartResponse(
                    FirstRunStartDisposition.AlreadyRunning,
                    SnapshotUnsafe());

            // This line is reached only when no workflow task is still running, so no live
            // workflow depends on the previous source.
            _workflowCancellation?.Dispose();
            _workflowCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            token = _workflowCancellation.Token;
            _runtimeState = FirstRunRuntimeState.Running;
            _progress = new FirstRunProgress(
                FirstRunState.NotStarted,
                0,
                "Initialisation de Sentinel...",
                false);
            _error = null;
            _updatedAtUtc = GetUtcNow();
            // The workflow gets CancellationToken.None so it always starts and records
            // cancellation itself. It is assigned while the lock is held, so its own lock calls
            // wait until _workflowTask is set.
            _workflowTask = Task.Run(() => RunWorkflowAsync(token), CancellationToken.None);
            return new FirstRunStartResponse(
                FirstRunStartDisposition.Started,
                SnapshotUnsafe());
        }
    }

    public async Task StopAsync()
    {
        Task? workflow;
        lock (_sync)
        {
            // A repeated stop does not cancel again. It only waits on the same workflow task.
            if (_stopping)
            {
                workflow = _workflowTask;
            }
            else
            {
                _stopping = true;
                _lifetime.Cancel();
                _workflowCancellation?.Cancel();
                workflow = _workflowTask;
            }
        }

        if (workflow is not null)
        {
            try
            {
                // RunWorkflowAsync catches its own exceptions, so this await normally completes
                // without throwing.
                await workflow.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// An exception thrown by the coordinator moves the state to Failed, or to Cancelled when
    /// cancellation was requested; a returned result sets the final state from its status.
    /// </summary>
    private async Task RunWorkflowAsync(CancellationToken cancellationToken)
    {
        // Reports run synchronously on the coordinator's thread, so each one updates _progress
        // immediately under the lock.
        var progress = new InlineProgress(UpdateProgress);
        FirstRunResult result;
        try
        {
            result = await _coordinator.RunAsync(progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An OperationCanceledException counts as Cancelled only when this workflow's token
            // was cancelled. Any other cancellation is recorded as Failed with its message.
            var cancelled = ex is OperationCanceledException
                && cancellationToken.IsCancellationRequested;
            lock (_sync)
            {
                _error = cancelled ? null : ex.Message;
                _runtimeState = cancelled
                    ? FirstRunRuntimeState.Cancelled
                    : FirstRunRuntimeState.Failed;
                _updatedAtUtc = GetUtcNow();
            }
            return;
        }
        var summary = Summarize(result);
        lock (_sync)
        {
            _lastResult = summary;
            _requiresFirstRunUi = result.RequiresFirstRunUi;
            _hardwareIdentityState = result.HardwareIdentityState;
            // An error is surfaced only for a Failed status, so warnings never populate _error.
            _error = result.Status == FirstRunState.Failed
                ? result.Errors.FirstOrDefault()
                : null;
            // Any status other than the three terminal ones listed maps to Failed.
            _runtimeState = result.Status switch
            {
                FirstRunState.Completed => FirstRunRuntimeState.Completed,
                FirstRunState.CompletedWithWarnings => FirstRunRuntimeState.CompletedWithWarnings,
                FirstRunState.Cancelled => FirstRunRuntimeState.Cancelled,
                _ => FirstRunRuntimeState.Failed
            };
            _updatedAtUtc = GetUtcNow();
        }
    }

    private void UpdateProgress(FirstRunProgress progress)
    {
        lock (_sync)
        {
            _progress = progress;
            _updatedAtUtc = GetUtcNow();
        }
    }

    /// <summary>
    /// The Unsafe suffix means the caller must already hold _sync.
    /// </summary>
    private FirstRunRuntimeSnapshot SnapshotUnsafe() =>
        new(
            _runtimeState,
            IsWorkflowActiveUnsafe(),
            _progress.Stage,
            _progress,
            _requiresFirstRunUi,
            _lastResult,
            _hardwareIdentityState,
            _error,
            _updatedAtUtc);

    private bool IsWorkflowActiveUnsafe() =>
        _workflowTask is { IsCompleted: false };

    /// <summary>
    /// Copies the generated profiles into an array of id, name, type and status summaries, so the
    /// snapshot does not hold the coordinator's profile objects.
    /// </summary>
    private static FirstRunResultSummary Summarize(FirstRunResult result) =>
        new(
            result.Status,
            result.RequiresFirstRunUi,
            result.RequiresFullScan,
            result.HardwareIdentityState,
            result.HardwareChangeResult,
            result.GeneratedProfiles
                .Select(profile => new FirstRunProfileSummary(
                    profile.Id,
                    profile.Name,
                    profile.Type,
                    profile.Status))
                .ToArray(),
            result.Warnings,
            result.Errors,
            result.CompletedAtUtc);

    /// <summary>
    /// A clock returning Utc kind is unchanged. Local or Unspecified values are converted as local
    /// time.
    /// </summary>
    private DateTime GetUtcNow() => _utcNow().ToUniversalTime();

    /// <summary>
    /// Disposal is checked before stopping, so a disposed service reports ObjectDisposedException.
    /// </summary>
    private void ThrowIfUnavailable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stopping)
            throw new InvalidOperationException(
                "Le runtime First Run s'arrête.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // Waits for the workflow before disposing the token sources it still uses.
        await StopAsync().ConfigureAwait(false);
        _workflowCancellation?.Dispose();
        _lifetime.Dispose();
        _coordinator.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Forwards each report straight to the delegate with no context capture.
    /// </summary>
    private sealed class InlineProgress(Action<FirstRunProgress> report)
        : IProgress<FirstRunProgress>
    {
        public void Report(FirstRunProgress value) => report(value);
    }
}
