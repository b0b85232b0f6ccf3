/*
 * Keeps an in-process OpenRGB engine running for as long as a marker file in the state directory
 * says it is wanted. Start launches a background loop that wakes every three seconds. When the
 * engine is desired, each pass sweeps conflicting apps (if the exclusive marker exists) and
 * retries the engine start, subject to exponential backoff. EnsureAsync and BeginEnsure run the
 * same steps on demand, plus a PawnIo driver install throttled by an hourly marker file. A
 * single-permit semaphore serialises these passes, so the loop and manual calls never start the
 * engine concurrently. Dispose cancels the loop, disposes the engine and releases paused apps.
 */
using System.Threading;
using Sentinel.Core.GameMode.PawnIo;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Supervises the embedded SDK server: starts it if it died and stops it on
/// exit. The OpenRGB engine started by this instance is only alive while the
/// server is, so without supervision RGB silently dies until Sentinel itself
/// restarts. Ensures the PawnIo kernel driver and runs the engine in-process.
/// </summary>
public sealed class RgbEngineSupervisor : IDisposable
{
    /// <summary>
    /// Tick period of the supervision loop; engine start retries happen on ticks only once the
    /// backoff window has passed.
    /// </summary>
    private static readonly TimeSpan LoopInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Caps the retry delay: the uncapped formula would reach 640 s at seven failures, so
    /// everything from six failures on waits 300 s.
    /// </summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    private readonly OpenRgbEngine _engine;
    private readonly IPawnIoAvailabilitySource _availability;
    private readonly Func<CancellationToken, Task<PawnIoInstallResult>> _installPawnIo;
    private readonly string _desiredMarkerPath;
    private readonly string _exclusiveMarkerPath;
    private readonly string _driverAttemptMarkerPath;
    private readonly RgbConflictGuard? _conflicts;
    private readonly string _host;
    private readonly int _port;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Serialises whole passes (driver, sweep, engine start) between RunAsync and EnsureAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();

    // A failing engine start backs off exponentially. The PawnIo driver job is
    // not part of this backoff; it retries on its own cooldown.
    private DateTime _nextAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Consecutive failed engine starts; reset to zero by the first success.
    /// </summary>
    private int _failures;
    private string? _lastDriverMessage;
    private string? _lastEngineError;
    /// <summary>
    /// 0 or 1, claimed with CompareExchange in BeginEnsure so only one background ensure runs at a
    /// time; reported as Busy in the status.
    /// </summary>
    private int _busy;
    private bool _started;
    private bool _disposed;

    public RgbEngineSupervisor(
        OpenRgbEngine engine,
        IPawnIoAvailabilitySource availability,
        Func<CancellationToken, Task<PawnIoInstallResult>> installPawnIo,
        string stateDirectory,
        string host = "127.0.0.1",
        int port = 6742,
        Func<DateTime>? utcNow = null,
        RgbConflictGuard? conflicts = null)
    {
        _conflicts = conflicts;
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        _installPawnIo = installPawnIo ?? throw new ArgumentNullException(nameof(installPawnIo));
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        // Created up front so later marker writes do not fail on a missing directory.
        Directory.CreateDirectory(stateDirectory);
        // Only the existence of these files matters; their content is just a timestamp, so the
        // settings survive process restarts.
        _desiredMarkerPath = Path.Combine(stateDirectory, "engine.desired");
        _exclusiveMarkerPath = Path.Combine(stateDirectory, "exclusive.on");
        _driverAttemptMarkerPath = Path.Combine(stateDirectory, "pawnio.attempt");
        _host = host;
        _port = port;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Re-read from disk on every access; this class writes the desired marker but never deletes
    /// it.
    /// </summary>
    public bool Desired => File.Exists(_desiredMarkerPath);
    public bool Exclusive => File.Exists(_exclusiveMarkerPath);

    /// <summary>
    /// Toggles conflict seizure and immediately sweeps or releases, so the
    /// user sees the effect without waiting for the next supervisor tick.
    /// </summary>
    public RgbEngineStatus SetExclusive(bool enabled, bool applyNow = true)
    {
        // Marker I/O failures are swallowed, and the returned status reads the file again, so it
        // shows the state that actually took effect.
        try
        {
            if (enabled)
            {
                if (!File.Exists(_exclusiveMarkerPath))
                    File.WriteAllText(_exclusiveMarkerPath, _utcNow().ToString("O"));
            }
            else if (File.Exists(_exclusiveMarkerPath))
            {
                File.Delete(_exclusiveMarkerPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        if (applyNow && _conflicts is not null)
        {
            RgbConflictGuard guard = _conflicts;
            // Runs off the caller's thread. Turning exclusivity on sweeps only if the engine is
            // also desired; turning it off releases and waits for the paused apps' services.
            Task.Run(() =>
            {
                if (enabled && Desired)
                    guard.Sweep();
                else if (!enabled)
                    guard.Release(waitForServices: true);
            });
        }

        return GetStatus();
    }

    public void Start()
    {
        // One-shot: repeat calls, or calls after Dispose, do nothing.
        if (_started || _disposed)
            return;
        _started = true;
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Marks the engine desired and (re)starts it from a background thread.
    /// </summary>
    /// <param name="exclusive">Optionally set the conflict-seizure preference in the same call; turning it off
    /// releases the paused apps at once, turning it on leaves the sweep to the ensure pass.</param>
    public RgbEngineStatus BeginEnsure(bool force = false, bool? exclusive = null)
    {
        if (exclusive is not null)
            SetExclusive(exclusive.Value, applyNow: !exclusive.Value);
        MarkDesired();

        // If a background ensure is already in flight, this call only updates the markers and
        // returns the current status.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await EnsureAsync(force, _cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Unexpected failures surface through the status Error field instead of being
                    // thrown.
                    _lastEngineError = ex.GetBaseException().Message;
                }
                finally
                {
                    // Cleared in finally so a failed or cancelled pass never leaves Busy stuck at
                    // true.
                    Volatile.Write(ref _busy, 0);
                }
            });
        }

        return GetStatus();
    }

    /// <summary>
    /// One supervision pass: ensure the driver, start the engine when
    /// unreachable, refresh state. The manual enable/reload command drives this
    /// directly so the user always gets a completed status.
    /// </summary>
    public async Task<RgbEngineStatus> EnsureAsync(bool force, CancellationToken cancellationToken)
    {
        MarkDesired();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // force only skips the hourly driver cooldown; the driver is still left alone when it
            // is Available or Unknown.
            await EnsureDriverAsync(force, cancellationToken).ConfigureAwait(false);
            await SweepConflictsAsync(cancellationToken).ConfigureAwait(false);
            // Unlike the loop, this ignores _nextAttemptUtc, so a manual ensure retries
            // immediately; a success also resets the backoff.
            _lastEngineError = await StartEngineAsync(cancellationToken).ConfigureAwait(false);
            return BuildStatus();
        }
        finally
        {
            _gate.Release();
        }
    }

    public RgbEngineStatus GetStatus() => BuildStatus();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Boot catch-up: ensure the driver under the gate before the loop.
            if (Desired)
            {
                // Boot catch-up is unforced, so the hourly attempt marker still throttles installs
                // across restarts; later ticks do not touch the driver.
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await EnsureDriverAsync(false, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _gate.Release();
                }
            }

            using var timer = new PeriodicTimer(LoopInterval);
            while (true)
            {
                // When not desired the loop keeps ticking but does nothing, so a later MarkDesired
                // is picked up within one interval.
                if (Desired)
                {
                    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await SweepConflictsAsync(cancellationToken).ConfigureAwait(false);
                        if (_utcNow() >= _nextAttemptUtc)
                        {
                            _lastEngineError = await StartEngineAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }

                // Returns false once the timer is disposed; cancellation throws instead and is
                // caught below.
                if (!await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
            // A driver-install await may outlive Dispose; exit quietly.
        }
    }

    private async Task EnsureDriverAsync(bool force, CancellationToken cancellationToken)
    {
        // Unknown is treated like Available, so no install is tried when availability cannot be
        // determined.
        PawnIoAvailabilityStatus status = _availability.CheckAvailability().Status;
        if (status is PawnIoAvailabilityStatus.Available or PawnIoAvailabilityStatus.Unknown)
        {
            // Available or unknown: leave the driver alone.
            _lastDriverMessage = null;
            return;
        }

        if (!force && !DriverAttemptAllowed())
            return;

        // Written before awaiting the installer, so an attempt that throws or is cancelled still
        // starts the one-hour cooldown.
        MarkDriverAttempt();
        try
        {
            PawnIoInstallResult result = await _installPawnIo(cancellationToken).ConfigureAwait(false);
            _lastDriverMessage = result.Success ? null : result.Reason;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _lastDriverMessage = ex.GetBaseException().Message;
        }
    }

    private async Task SweepConflictsAsync(CancellationToken cancellationToken)
    {
        // With no guard, exclusivity off or after Dispose, the sweep is skipped.
        if (_conflicts is null || !Exclusive || _disposed)
            return;

        try
        {
            // The token only stops the sweep from starting if it is already cancelled; a sweep in
            // progress runs to completion.
            await Task.Run(() => _conflicts.Sweep(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort; never let it break supervision — next tick retries.
        }
    }

    private async Task<string?> StartEngineAsync(CancellationToken cancellationToken)
    {
        // EnsureStarted runs on the thread pool with the configured host and port; cancellation
        // likewise only prevents it from starting.
        OpenRgbEngineResult result = await Task.Run(
            () => _engine.EnsureStarted(_host, _port, null),
            cancellationToken).ConfigureAwait(false);

        if (result.Success)
        {
            _failures = 0;
            _nextAttemptUtc = DateTime.MinValue;
            return null;
        }

        _failures++;
        // 5·2^min(failures,7) seconds, capped: 1 failure gives 10 s, 2 gives 20 s, 5 gives 160 s,
        // and 6 gives 320 s, which is capped to 300 s.
        TimeSpan delay = TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, 5 * Math.Pow(2, Math.Min(_failures, 7))));
        _nextAttemptUtc = _utcNow() + delay;
        // Returns Detail when present, otherwise the Outcome name; this becomes _lastEngineError.
        return result.Detail ?? result.Outcome.ToString();
    }

    private RgbEngineStatus BuildStatus()
    {
        // Runs without the gate, so it can observe values written mid-pass; each call probes both
        // driver availability and server reachability afresh.
        PawnIoAvailabilityInfo pawnIo = _availability.CheckAvailability();
        return new RgbEngineStatus(
            Reachable: _engine.IsServerReachable(_host, _port),
            Running: _engine.StartedByThisInstance,
            PawnIoAvailable: pawnIo.Status == PawnIoAvailabilityStatus.Available,
            PawnIoMessage: _lastDriverMessage,
            Error: _lastEngineError,
            Busy: Volatile.Read(ref _busy) == 1,
            ExclusiveControl: Exclusive,
            PausedApps: _conflicts?.PausedApps);
    }

    private void MarkDesired()
    {
        try
        {
            // Written only when missing, so the timestamp records the first request rather than
            // the latest one.
            if (!File.Exists(_desiredMarkerPath))
                File.WriteAllText(_desiredMarkerPath, _utcNow().ToString("O"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private bool DriverAttemptAllowed()
    {
        try
        {
            // Allows an attempt when no marker exists or its last write time is at least
            // DriverRetryInterval behind the injected clock.
            return !File.Exists(_driverAttemptMarkerPath)
                   || _utcNow() - File.GetLastWriteTimeUtc(_driverAttemptMarkerPath) >= DriverRetryInterval;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private void MarkDriverAttempt()
    {
        try
        {
            File.WriteAllText(_driverAttemptMarkerPath, _utcNow().ToString("O"));
            // Stamps the write time from _utcNow so the cooldown check, which compares against the
            // same clock, stays consistent when a custom clock is injected.
            File.SetLastWriteTimeUtc(_driverAttemptMarkerPath, _utcNow());
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    internal static readonly TimeSpan DriverRetryInterval = TimeSpan.FromHours(1);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancelling first makes the loop's pending waits end before the engine is disposed.
        _cts.Cancel();
        _engine.Dispose();
        _cts.Dispose();
        try
        {
            // Dispose releases paused apps without waiting for their services, unlike turning
            // exclusivity off.
            _conflicts?.Release(waitForServices: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }
}
