using System.ComponentModel;

namespace Sentinel.Core.PerformanceTest;

/// <summary>The start of a capture run and the service's end.</summary>
public sealed partial class PerformanceTestService
{
    /// <summary>How long the capture process must stay alive before the run counts as recording.</summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Starts a timed capture of the active game under the given label. An untrusted or missing
    /// capture binary leaves the service Unavailable (checked again on the next start); a run already
    /// under way is returned as it is.
    /// </summary>
    public PerformanceTestStatus Start(string? label)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_state is not (PerformanceTestState.Idle or PerformanceTestState.Unavailable))
            {
                return StatusLocked();
            }
            if (!_trust.IsTrusted())
            {
                _state = PerformanceTestState.Unavailable;
                return StatusLocked("capture_unavailable");
            }
            _state = PerformanceTestState.Idle;
            string? game = SafeActiveGame();
            if (game is null || !PresentMonCommandLine.IsValidExecutableName(game))
            {
                return StatusLocked("no_game");
            }

            string id = PerformanceTestStore.NewId();
            string csv = Path.Combine(_workDirectory, id + ".csv");
            IFrameCaptureProcess process;
            try
            {
                Directory.CreateDirectory(_workDirectory);
                process = _launcher.Start(_capturePath, PresentMonCommandLine.Build(game, csv, MaximumSeconds));
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or Win32Exception)
            {
                return StatusLocked("launch_failed");
            }

            _process = process;
            _state = PerformanceTestState.Starting;
            _label = PerformanceTestStore.CleanLabel(label);
            _contextAtStart = SafeContext();
            _application = game;
            _csvPath = csv;
            _sessionId = id;
            _startedUtc = _utcNow();
            _ = Task.Run(() => ConfirmStarted(process, csv));
            return StatusLocked("starting");
        }
    }

    /// <summary>
    /// Recording begins once the process outlives the grace period. A process that exits first is a
    /// failed launch; a run stopped meanwhile drops its partial CSV.
    /// </summary>
    private void ConfirmStarted(IFrameCaptureProcess process, string csv)
    {
        bool alive;
        try
        {
            alive = !process.WaitForExit(StartGrace);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            alive = false;
        }

        lock (_sync)
        {
            if (_state != PerformanceTestState.Starting || !ReferenceEquals(_process, process))
            {
                TryDelete(csv);
                return;
            }
            if (alive)
            {
                _state = PerformanceTestState.Recording;
                _code = "recording";
                return;
            }
            ResetLocked();
            _code = "launch_failed";
        }
        TryDelete(csv);
    }

    /// <summary>Ends a capture still starting or recording and drops its CSV; a finalize under way completes.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_state is PerformanceTestState.Starting or PerformanceTestState.Recording)
            {
                string? csv = _csvPath;
                ResetLocked();
                TryDelete(csv);
            }
        }
    }
}
