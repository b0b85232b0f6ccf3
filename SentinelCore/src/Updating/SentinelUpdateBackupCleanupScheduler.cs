namespace Sentinel.Core.Updating;

/// <summary>
/// Prunes old update backups (see <see cref="SentinelUpdateRetention"/>) shortly
/// after a successful update. Deliberately fire-and-forget and deferred: the
/// scheduler runs the prune after <see cref="InitialDelay"/>, and never
/// throws into the caller.
/// </summary>
public sealed class SentinelUpdateBackupCleanupScheduler
{
    /// <summary>
    /// Delay before the prune runs.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(90);

    private readonly Func<int> _prune;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    /// <param name="prune">
    /// Performs the retention sweep and returns the number of backups removed.
    /// </param>
    /// <param name="delay">Injectable delay so tests avoid real-time waits.</param>
    /// <param name="log">Diagnostic line sink.</param>
    public SentinelUpdateBackupCleanupScheduler(
        Func<int> prune,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<string> log)
    {
        _prune = prune ?? throw new ArgumentNullException(nameof(prune));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Number of prune passes executed (diagnostics/tests).</summary>
    public int Runs { get; private set; }

    /// <summary>
    /// Waits <see cref="InitialDelay"/>, then prunes. Swallows cancellation and
    /// IO/access/invalid-operation failures: retention is best-effort
    /// background housekeeping.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The delay gets the token too, so cancelling during the wait ends the run without
            // pruning.
            await _delay(InitialDelay, cancellationToken).ConfigureAwait(false);
            // Guards against an injected delay that completes normally despite cancellation, so
            // the prune never runs after cancel.
            cancellationToken.ThrowIfCancellationRequested();

            // Counted before the prune, so a pass that throws still counts as a run.
            Runs++;
            var removed = _prune();
            // A sweep that removes nothing writes no log line.
            if (removed > 0)
            {
                _log($"Sauvegardes de mise à jour supprimées après une mise à jour réussie : {removed}.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Exceptions outside these types and cancellation propagate to whoever awaits
            // RunAsync.
            _log($"Ménage des sauvegardes de mise à jour ignoré : {ex.Message}");
        }
    }
}
