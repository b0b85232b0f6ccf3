using Sentinel.Core.PerformanceTest;

namespace Sentinel.Tests.PerformanceTest;

public sealed class FrameCaptureTests
{
    private const string Header = "Application,ProcessID,SwapChainAddress,MsBetweenPresents,Dropped";

    /// <summary>60 frames of game.exe alternating 10 and 20 ms, the first three dropped.</summary>
    private static IEnumerable<string> GameFrames() => Enumerable.Range(0, 60).Select(i => $"game.exe,42,0xA,{(i % 2 == 0 ? 10 : 20)},{(i < 3 ? 1 : 0)}");

    /// <summary>Frame times of a run: 16-20 ms repeating, scaled.</summary>
    private static double[] Run(double scale, int frames = 3000) => Enumerable.Range(0, frames).Select(i => scale * (16 + i % 5)).ToArray();

    [Fact]
    public void The_csv_parser_keeps_the_game_s_busiest_chain_and_the_statistics_set_pauses_apart()
    {
        string[] lines = ["\uFEFF" + Header, .. GameFrames(), "game.exe,42,0xA,0,0", "game.exe,42,0xA,2500,0",
            .. Enumerable.Repeat("GAME.exe,42,0xB,5,0", 10), "\"other, app.exe\",7,0xC,16.6,0"];

        var capture = PresentMonCsvParser.Parse(lines, "game.exe")!;
        Assert.Equal(("game.exe", 42, 61, 3), (capture.Application, capture.ProcessId, capture.FrameTimesMs.Count, capture.DroppedFrames));
        Assert.Equal((73, 1), (capture.RowsRead, capture.RowsRejected));
        Assert.Null(PresentMonCsvParser.Parse(["Foo,Bar", "1,2"]));

        var stats = FrameStatisticsCalculator.Calculate(capture.FrameTimesMs, capture.DroppedFrames)!;
        Assert.Equal((60, 1, 3), (stats.FrameCount, stats.PausedFrames, stats.DroppedFrames));
        Assert.Equal((0.9, 60 / 0.9, 1000 / 15.0, 50), (stats.ElapsedSeconds, stats.AverageFps, stats.MedianFps, stats.OnePercentLowFps));
        Assert.Equal([60 / 0.9], stats.PerSecond);
        Assert.Null(FrameStatisticsCalculator.Calculate([16, 16, 16]));
    }

    [Fact]
    public void The_stream_parser_waits_for_a_header_then_reads_one_line_at_a_time()
    {
        var parser = new PresentMonStreamParser();
        string[] stream = ["Capture started", "Application,ProcessID,SwapChainAddress,MsBetweenPresents", "game.exe,42,0xA,16.5", "game.exe,42,0xA,n/a", ""];
        var frames = stream.Where(line => parser.TryParse(line, out _)).ToArray();
        parser.TryParse("game.exe,42,0xA,8.25", out var frame);

        Assert.Single(frames);
        Assert.Equal(new StreamedFrame("game.exe", 42, "0xA", 8.25), frame);
        Assert.Equal((2, 2), (parser.FramesRead, parser.LinesIgnored));
    }

    [Fact]
    public void The_comparer_judges_a_faster_run_better_an_equal_one_unchanged_and_a_short_one_not_enough()
    {
        Assert.Equal(OverallVerdict.Better, PerformanceComparer.Compare(Run(1), Run(0.85)).Verdict);
        Assert.Equal(OverallVerdict.NoDifference, PerformanceComparer.Compare(Run(1), Run(1)).Verdict);
        Assert.Equal(OverallVerdict.NotEnoughData, PerformanceComparer.Compare(Run(1), Run(0.85, 1000)).Verdict);

        // Groups pool the runs' spread with the prior between-run spread: 3 runs a side settle 40 % but not 5 %.
        IReadOnlyList<double>[] baseline = [Run(1), Run(1.01), Run(0.99)];
        var faster = PerformanceComparer.CompareGroups(baseline, [Run(0.7), Run(0.71), Run(0.69)]);
        Assert.Equal((OverallVerdict.Better, 3), (faster.Verdict, faster.CandidateRuns));
        Assert.Contains(PerformanceComparer.WarningFewRuns, faster.Warnings);
        Assert.Equal(OverallVerdict.Inconclusive, PerformanceComparer.CompareGroups(baseline, [Run(0.95), Run(0.96), Run(0.94)]).Verdict);
    }

    [Fact]
    public async Task A_capture_of_the_active_game_is_saved_when_stopped_and_an_untrusted_binary_leaves_the_test_unavailable()
    {
        var directory = Directory.CreateTempSubdirectory("sentinel-perf-").FullName;
        try
        {
            var capture = Path.Combine(directory, "capture.exe");
            File.WriteAllText(capture, "");
            var launcher = new CsvLauncher();
            using var service = new PerformanceTestService(capture, directory, launcher, () => new(true, false, 3200), () => " game.exe ", isTrusted: _ => true);

            Assert.Equal(PerformanceTestState.Starting, service.Start("Essai 1").State);
            for (var wait = 0; wait < 100 && service.GetStatus().State != PerformanceTestState.Recording; wait++) await Task.Delay(20);
            var stopped = await service.StopAsync();

            Assert.Equal(("finished", PerformanceTestState.Idle), (stopped.Code, stopped.State));
            var session = Assert.Single(service.List());
            Assert.Equal(("Essai 1", "game.exe", 60, 3200), (session.Label, session.Application, session.Statistics.FrameCount, session.Context.MemorySpeedMhz));
            Assert.Equal(60, service.GetFrameSeries(session.Id)!.FrameCount);
            Assert.True(launcher.Ended);
            Assert.Empty(Directory.GetFiles(Path.Combine(directory, "Capture")));

            // A run that captured no frame of the game saves nothing and says so.
            launcher.NoFrames = true;
            service.Start("Essai 2");
            for (var wait = 0; wait < 100 && service.GetStatus().State != PerformanceTestState.Recording; wait++) await Task.Delay(20);
            Assert.Equal(("no_frames", session.Id), ((await service.StopAsync()).Code, service.GetStatus().LastSessionId));

            using var untrusted = new PerformanceTestService(capture, directory, launcher, () => new(false, false, null), () => "game.exe", isTrusted: _ => false);
            Assert.Equal((PerformanceTestState.Unavailable, "capture_unavailable"), (untrusted.Start(null).State, untrusted.GetStatus().Code));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    /// <summary>Writes the game's frames to the CSV named in the arguments and stays alive until ended.</summary>
    private sealed class CsvLauncher : IFrameCaptureLauncher, IFrameCaptureProcess
    {
        public bool Ended, NoFrames;

        public IFrameCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments)
        {
            Assert.Equal("game.exe", arguments[1]);
            Ended = false;
            File.WriteAllLines(arguments[3], NoFrames ? [Header] : [Header, .. GameFrames()]);
            return this;
        }

        public void TerminateSession(string executablePath, string sessionName)
        {
        }

        public bool HasExited => Ended;
        public bool WaitForExit(TimeSpan timeout) => Ended;
        public void Kill() => Ended = true;
        public void Dispose() => Ended = true;
    }
}
