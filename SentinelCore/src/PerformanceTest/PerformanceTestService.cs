/*
 * Runs one frame-capture test at a time and turns its CSV output into a saved session. A test
 * moves from Starting to Recording, then to Processing and back to Idle, and every transition
 * happens under _sync. When the capture process has exited (noticed by GetStatus) or a stop is
 * requested, BeginFinalizeLocked hands a snapshot of the session to FinalizeCore on the thread
 * pool. FinalizeCore parses the CSV, computes statistics, saves them to the store, and then
 * publishes the outcome code. Listing, renaming, deleting and comparing sessions are passed
 * straight to the store and the comparer.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;

namespace Sentinel.Core.PerformanceTest;

public sealed partial class PerformanceTestService : IDisposable
{
    public const int MaximumSeconds = 900;
    /// <summary>
    /// StopAsync waits at most this long for finalizing to finish before it returns a status.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(8);

    private readonly string _capturePath;
    private readonly string _workDirectory;
    private readonly PerformanceTestStore _store;
    private readonly IFrameCaptureLauncher _launcher;
    private readonly Func<PerformanceTestContext> _context;
    private readonly Func<string?> _activeGame;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Guards every mutable field below. Methods whose names end in Locked assume the caller
    /// already holds this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly CaptureTrustCache _trust;
    private IFrameCaptureProcess? _process;
    private string? _application;
    private string? _csvPath;
    private string? _sessionId;
    private DateTime? _startedUtc;
    private string? _lastSessionId;
    /// <summary>
    /// Holds the background FinalizeCore task while the state is Processing. FinalizeCore clears it
    /// when it publishes its result.
    /// </summary>
    private Task? _finalizing;
    private PerformanceTestState _state = PerformanceTestState.Idle;
    /// <summary>
    /// The last outcome code reported to callers. ResetLocked does not clear it, so a result such
    /// as "finished" stays visible after the test returns to Idle.
    /// </summary>
    private string _code = "ready";
    private string _label = "";
    private PerformanceTestContext _contextAtStart = new(false, false, null);
    private bool _disposed;

    public PerformanceTestService(
        string capturePath,
        string dataDirectory,
        IFrameCaptureLauncher launcher,
        Func<PerformanceTestContext> context,
        Func<string?> activeGame,
        Func<DateTime>? utcNow = null,
        PerformanceTestStore? store = null,
        Func<string, bool>? isTrusted = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        _capturePath = capturePath;
        // Raw capture CSVs go under Capture. Saved sessions go under Sessions unless a store is
        // passed in.
        _workDirectory = Path.Combine(dataDirectory, "Capture");
        _store = store ?? new PerformanceTestStore(Path.Combine(dataDirectory, "Sessions"));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _activeGame = activeGame ?? throw new ArgumentNullException(nameof(activeGame));
        // The clock can be injected. It drives both the elapsed time in statuses and the age check
        // on leftover CSVs.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _trust = new CaptureTrustCache(capturePath, isTrusted);
    }

    public PerformanceTestStore Store => _store;

    /// <summary>
    /// This cleanup is best effort. The first I/O, permission, process or Win32 error is swallowed,
    /// and any CSVs not yet visited are left in place.
    /// </summary>
    public void RecoverLeftovers()
    {
        try
        {
            if (File.Exists(_capturePath))
            {
                // A previous app instance may have died while its capture was
                // running. Remove only our dedicated session and only CSV files
                // that no concurrent test can be using.
                _launcher.TerminateSession(_capturePath, "EldeVoSentinelPerf");
            }
            if (Directory.Exists(_workDirectory))
            {
                foreach (string csv in Directory.GetFiles(_workDirectory, "*.csv"))
                {
                    // Only CSVs last written more than an hour before now are deleted. For
                    // example, a file written 90 minutes ago is removed and one written 30 minutes
                    // ago is kept.
                    if (File.GetLastWriteTimeUtc(csv) < _utcNow().AddHours(-1))
                    {
                        File.Delete(csv);
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception)
        {
        }
    }

    public PerformanceTestStatus GetStatus()
    {
        lock (_sync)
        {
            // A capture process that exits on its own is only noticed when status is polled, so
            // GetStatus is what starts finalizing a run that ended without a stop.
            if (_state == PerformanceTestState.Recording && _process?.HasExited == true)
            {
                BeginFinalizeLocked();
            }
            return StatusLocked();
        }
    }

    /// <summary>
    /// A stop is bounded by StopTimeout. A still-running finalize keeps going in the background,
    /// and the returned status reflects whatever state and code exist after the wait.
    /// </summary>
    public async Task<PerformanceTestStatus> StopAsync()
    {
        Task wait;
        string? code = null;
        lock (_sync)
        {
            if (_state == PerformanceTestState.Recording)
            {
                // BeginFinalizeLocked sets the state to Processing and always assigns _finalizing
                // on this path, so the null-forgiving read is backed by the state check above.
                BeginFinalizeLocked();
                wait = _finalizing!;
            }
            else if (_state == PerformanceTestState.Starting)
            {
                // The capture was asked to stop before PresentMon was observed
                // alive. Do not turn a normal user stop into a launch failure.
                // If a process appears during the grace period, discard it and
                // its partial CSV without saving a misleading baseline.
                ResetLocked();
                code = "stopped";
                wait = Task.CompletedTask;
            }
            else
            {
                return StatusLocked();
            }
        }

        // Returns when finalizing completes or StopTimeout passes, whichever comes first.
        // Finalizing is never cancelled and may keep running afterwards.
        await Task.WhenAny(wait, Task.Delay(StopTimeout)).ConfigureAwait(false);
        lock (_sync)
        {
            // After the wait the state is normally Processing or Idle. It is Recording only if
            // another capture reached Recording during the wait, and that capture is then reset
            // and reported as stopped.
            if (_state != PerformanceTestState.Recording)
            {
                // On the Starting path code is "stopped". On the Recording path it is null, which
                // keeps whatever FinalizeCore published, or "processing" if it is still running.
                return StatusLocked(code);
            }
            ResetLocked();
            return StatusLocked("stopped");
        }
    }

    public IReadOnlyList<PerformanceSessionSummary> List() => _store.List();

    public bool Delete(string id) => _store.Delete(id);

    public bool Rename(string id, string label) => _store.Rename(id, label);

    /// <summary>
    /// Returns null when either session cannot be loaded from the store.
    /// </summary>
    public PerformanceComparison? Compare(string baselineId, string candidateId)
    {
        double[]? baseline = _store.LoadFrames(baselineId);
        double[]? candidate = _store.LoadFrames(candidateId);
        return baseline is null || candidate is null
            ? null
            : PerformanceComparer.Compare(
                baseline, candidate, betweenRunNoise: PerformanceComparer.TypicalBetweenRunNoise);
    }

    public FrameSeries? GetFrameSeries(string id)
    {
        double[]? frames = _store.LoadFrames(id);
        return frames is null ? null : FrameSeriesBuilder.Build(id, frames);
    }

    public PerformanceComparison? CompareGroups(
        IReadOnlyList<string> baselineIds,
        IReadOnlyList<string> candidateIds)
    {
        ArgumentNullException.ThrowIfNull(baselineIds);
        ArgumentNullException.ThrowIfNull(candidateIds);
        var baselineRuns = LoadRuns(baselineIds);
        var candidateRuns = LoadRuns(candidateIds);
        return baselineRuns is null || candidateRuns is null
            ? null
            : PerformanceComparer.CompareGroups(baselineRuns, candidateRuns);
    }

    /// <summary>
    /// All or nothing: one id with no frames makes the whole group null, so CompareGroups returns
    /// null. An empty id list yields an empty list, not null.
    /// </summary>
    private List<IReadOnlyList<double>>? LoadRuns(IReadOnlyList<string> ids)
    {
        var output = new List<IReadOnlyList<double>>(ids.Count);
        foreach (string id in ids)
        {
            double[]? frames = _store.LoadFrames(id);
            if (frames is null)
            {
                return null;
            }
            output.Add(frames);
        }
        return output;
    }

    /// <summary>
    /// Because the state changes to Processing here, a second call (for example GetStatus racing
    /// StopAsync) returns early and finalizing starts only once.
    /// </summary>
    private void BeginFinalizeLocked()
    {
        if (_state != PerformanceTestState.Recording)
        {
            return;
        }
        _state = PerformanceTestState.Processing;
        _code = "processing";
        // The session fields are copied into locals so the background task never reads shared
        // fields outside the lock.
        string id = _sessionId!;
        string csv = _csvPath!;
        string application = _application!;
        string label = _label;
        DateTime startedUtc = _startedUtc!.Value;
        PerformanceTestContext context = _contextAtStart;
        IFrameCaptureProcess? process = _process;
        // Ownership of the process passes to FinalizeCore, so ResetLocked will not dispose it
        // while finalizing is in progress.
        _process = null;
        _finalizing = Task.Run(() => FinalizeCore(
            id, csv, application, label, startedUtc, context, process));
    }

    private void FinalizeCore(
        string id,
        string csv,
        string application,
        string label,
        DateTime startedUtc,
        PerformanceTestContext context,
        IFrameCaptureProcess? process)
    {
        string code;
        string? savedId = null;
        try
        {
            // Runs without holding the lock. A missing CSV is treated as no frames, and parsing
            // keeps only rows whose application matches the one being tested.
            FrameCapture? capture = File.Exists(csv)
                ? PresentMonCsvParser.ParseFile(csv, application)
                : null;
            FrameStatistics? stats = capture is null
                ? null
                : FrameStatisticsCalculator.Calculate(
                    capture.FrameTimesMs,
                    capture.DroppedFrames);
            // "no_frames" covers a missing file, a CSV without a frame-time column, no matching
            // rows, or statistics that could not be computed.
            if (capture is null || stats is null)
            {
                code = "no_frames";
            }
            else
            {
                _store.Save(
                    new PerformanceSessionSummary(
                        id,
                        label,
                        capture.Application,
                        startedUtc,
                        stats.DurationSeconds,
                        context,
                        stats),
                    capture.FrameTimesMs);
                savedId = id;
                code = "finished";
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            // Expected file, permission and data errors become "failed". The partial CSV is still
            // removed in the finally block.
            code = "failed";
        }
        finally
        {
            // The CSV is deleted and the process disposed whatever the outcome, including after a
            // failure.
            TryDelete(csv);
            process?.Dispose();
        }

        lock (_sync)
        {
            _state = PerformanceTestState.Idle;
            _code = code;
            // A run that saved nothing keeps the previous successful session id visible.
            _lastSessionId = savedId ?? _lastSessionId;
            _application = null;
            _csvPath = null;
            _sessionId = null;
            _startedUtc = null;
            _finalizing = null;
        }
    }

    private PerformanceTestStatus StatusLocked(string? code = null)
    {
        if (code is not null)
        {
            _code = code;
        }
        // Elapsed time is reported only while Starting or Recording and is clamped at 0 if the
        // clock moves backwards. For example, a start 30 seconds before now reports 30.
        double elapsed = _startedUtc is DateTime started
            && _state is PerformanceTestState.Starting or PerformanceTestState.Recording
            ? Math.Max(0, (_utcNow() - started).TotalSeconds)
            : 0;
        return new PerformanceTestStatus(
            _state,
            _code,
            _application,
            _startedUtc,
            elapsed,
            _lastSessionId);
    }

    /// <summary>
    /// Leaves _code, _label, _lastSessionId and _finalizing untouched, so the caller decides which
    /// code to report.
    /// </summary>
    private void ResetLocked()
    {
        _process?.Dispose();
        _process = null;
        _application = null;
        _csvPath = null;
        _sessionId = null;
        _startedUtc = null;
        _state = PerformanceTestState.Idle;
    }

    private string? SafeActiveGame()
    {
        try
        {
            string? value = _activeGame();
            // A blank name becomes null, and any other name is trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private PerformanceTestContext SafeContext()
    {
        try
        {
            return _context();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or System.Management.ManagementException)
        {
            // Falls back to a context with both flags false and no value when the probe throws.
            return new PerformanceTestContext(false, false, null);
        }
    }

    /// <summary>
    /// Deletion is best effort; a locked or protected file is left where it is.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
