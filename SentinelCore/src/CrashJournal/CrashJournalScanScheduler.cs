/*
 * Runs one crash-journal scan after a fixed 45-second delay. Both the wait and the scan are
 * injected functions. Cancellation is swallowed silently, while I/O, access and invalid-operation
 * failures are reported through the log callback.
 */
namespace Sentinel.Core.CrashJournal
{
    /// <summary>
    /// Exécute un scan différé une seule fois.
    /// </summary>
    public sealed class CrashJournalScanScheduler
    {
        public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(45);
        private readonly Func<CrashJournalSnapshot> _scan;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly Action<string> _log;

        public CrashJournalScanScheduler(
            Func<CrashJournalSnapshot> scan,
            Func<TimeSpan, CancellationToken, Task> delay,
            Action<string> log)
        {
            _scan = scan ?? throw new ArgumentNullException(nameof(scan));
            _delay = delay ?? throw new ArgumentNullException(nameof(delay));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public int Runs { get; private set; }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _delay(InitialDelay, cancellationToken).ConfigureAwait(false);
                // A delay function that completes without watching the token still stops here once
                // cancellation has been requested.
                cancellationToken.ThrowIfCancellationRequested();
                // Runs is counted before the scan starts, so it also counts a scan that then
                // throws.
                Runs++;
                _ = _scan();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Exception types other than the three filtered ones are not caught here and
                // escape RunAsync.
                _log($"Journal des arrets ignore : {error.Message}");
            }
        }
    }
}
