namespace Sentinel.Core.PerformanceTest;

/// <summary>The frame rate of the application presenting right now, one chain's worth at a time.</summary>
/// <remarks>
/// <para>This class is only the arithmetic: frames are fed in with the process and swapchain they
/// belong to, and a snapshot reports the rate of the chain presenting now.</para>
/// </remarks>
public sealed class LiveFpsCalculator
{
    /// <summary>How much recent history a rate is taken over. One second matches what every tool
    /// calls FPS in their OSDs.</summary>
    public const double FpsWindowMs = 1000;

    /// <summary>How much history the low-1% figure is taken over. It wants a stretch long enough that
    /// one unlucky glitch is a hundredth of it rather than all of it.</summary>
    public const double LowWindowMs = 30000;

    /// <summary>A chain that has not presented for this long is not chosen any more; what it last
    /// showed is no longer what is on screen.</summary>
    public const double StaleAfterMs = 2500;

    /// <summary>A chain with nothing for this long is gone: the process exited, or stopped presenting,
    /// and the chain is forgotten.</summary>
    public const double ForgetAfterMs = 10000;

    /// <summary>How many chains are kept at once; bounding this keeps a runaway of them out of memory.</summary>
    public const int MaximumChains = 8;

    /// <summary>The sample size below which a "1% low" is the single unluckiest frame rather than a
    /// statistic, and is left unreported rather than reported as one.</summary>
    public const int MinimumLowFrames = 30;

    /// <summary>A handful of milliseconds of frames is nothing to take a rate over. Below this no
    /// snapshot is reported rather than one computed off a few frames.</summary>
    private const double MinimumWindowMs = 400;

    /// <summary>How long before the most recent arrival a chain may have last presented and still be
    /// chosen; among the chains within it, the one with the most frames wins.</summary>
    private const long RecentlyActiveMs = 1000;

    /// <summary>The rolling window is time-based and a high-FPS game sets the size of it. This is far
    /// above thirty seconds' worth at any real frame rate; it only ever clips a flood.</summary>
    private const int MaximumFramesKept = 50000;

    /// <summary>A frame time above this is rejected: one bad delta -- a first flip after a long idle,
    /// a clock that jumped -- would otherwise own the whole window.</summary>
    private const double MaximumPlausibleFrameMs = 60000;

    /// <summary>How much time has to pass before the low-1% sort is done again. It is a
    /// whole-window copy and sort for a number that moves slowly.</summary>
    private const double LowRecalculationMs = 1000;

    /// <summary>What is kept for each chain, in the order it was kept.</summary>
    private sealed class Chain
    {
        public Chain(int processId) => ProcessId = processId;

        public int ProcessId { get; }

        /// <summary>The active run of frame times lives from Head; the slack before it is drained.</summary>
        public List<double> Frames { get; } = [];
        public int Head { get; set; }
        public int Count => Frames.Count - Head;

        public double TotalMs { get; set; }
        public long LifetimeFrames { get; set; }
        public long LastArrivalMs { get; set; }

        /// <summary>What the low-1% sort last concluded, and when, so Snapshot is not a sort per frame.</summary>
        public double? CachedLow { get; set; }
        public long? CachedLowAtMs { get; set; }
    }

    private readonly Dictionary<(int ProcessId, string Chain), Chain> _chains = new();

    /// <summary>False until a frame has been accepted since the last <see cref="Reset"/>: "no frames
    /// yet" and "an application is running and showing nothing" are different states with different wording.</summary>
    public bool HasReceivedFrames { get; private set; }

    public void Reset()
    {
        _chains.Clear();
        HasReceivedFrames = false;
    }

    /// <summary>Records one completed frame. <paramref name="chain"/> separates the swapchains of one
    /// process; null is taken as empty.</summary>
    public bool AddFrame(int processId, string? chain, double frameMs, long arrivalMs)
    {
        if (!double.IsFinite(frameMs) || frameMs <= 0 || frameMs > MaximumPlausibleFrameMs)
            return false;

        (int ProcessId, string Chain) key = (processId, chain ?? string.Empty);
        if (!_chains.TryGetValue(key, out Chain? current))
        {
            // On a new chain at the cap, the one that presented longest ago is evicted first, so
            // memory stays bounded at MaximumChains.
            if (_chains.Count >= MaximumChains)
            {
                KeyValuePair<(int ProcessId, string Chain), Chain> oldest =
                    _chains.OrderBy(pair => pair.Value.LastArrivalMs).First();
                _chains.Remove(oldest.Key);
            }

            _chains[key] = current = new Chain(processId);
        }

        current.Frames.Add(frameMs);
        current.TotalMs += frameMs;
        current.LifetimeFrames++;
        current.LastArrivalMs = arrivalMs;

        // Trim from the front while what is left without the front frame still covers the low
        // window, or while more frames are held than are kept.
        while (current.Count > 1 &&
               (current.TotalMs - current.Frames[current.Head] >= LowWindowMs || current.Count > MaximumFramesKept))
        {
            current.TotalMs -= current.Frames[current.Head];
            current.Head++;
        }

        // Without this the slack before Head only ever grows: every frame ever presented is still in
        // the list, just skipped. Half the list is the point at which dragging everything down costs
        // about what carrying the slack around did.
        if (current.Head > 1024 && current.Head > current.Frames.Count / 2)
        {
            current.Frames.RemoveRange(0, current.Head);
            current.Head = 0;
        }

        HasReceivedFrames = true;
        return true;
    }

    /// <summary>What the foreground application is presenting now, or null when there is nothing to
    /// report at all. <paramref name="nowMs"/> is the tick count the frames were stamped with.</summary>
    public LiveFpsSnapshot? Snapshot(long nowMs)
    {
        // The keys are copied to an array first because the dictionary cannot be changed while it
        // is being enumerated.
        foreach ((int ProcessId, string Chain) gone in _chains
            .Where(pair => nowMs - pair.Value.LastArrivalMs > ForgetAfterMs)
            .Select(pair => pair.Key)
            .ToArray())
            _chains.Remove(gone);

        // The foreground is the chain presenting now: not stale, and active close to the most recent
        // arrival of any chain. Among those, the one with the most frames wins.
        long mostRecent = long.MinValue;
        foreach (Chain chain in _chains.Values)
            mostRecent = Math.Max(mostRecent, chain.LastArrivalMs);

        Chain? chosen = null;
        foreach (Chain candidate in _chains.Values)
        {
            if (nowMs - candidate.LastArrivalMs > StaleAfterMs)
                continue;

            // This compares against the latest arrival of any chain, not against nowMs, so a chain
            // that stopped a second or more before the newest one loses even while it is still
            // fresh.
            if (mostRecent - candidate.LastArrivalMs > RecentlyActiveMs)
                continue;

            // Ties keep the chain seen first; only a strictly higher lifetime count replaces it.
            if (chosen is null || candidate.LifetimeFrames > chosen.LifetimeFrames)
                chosen = candidate;
        }

        if (chosen is null)
            return null;

        double windowMs = 0;
        int windowCount = 0;
        // Walks back from the newest frame until one second is covered. The frame that crosses the
        // line is included, so the window can run a little past 1000 ms.
        for (int index = chosen.Frames.Count - 1; index >= chosen.Head; index--)
        {
            windowMs += chosen.Frames[index];
            windowCount++;
            if (windowMs >= FpsWindowMs)
                break;
        }

        // Fewer than 400 ms in the whole history, such as a chain just started, gives no snapshot
        // rather than a rate taken from a few frames.
        if (windowCount == 0 || windowMs < MinimumWindowMs)
            return null;

        double fps = windowCount / (windowMs / 1000);

        // The low is a copy and sort of the whole window and moves slowly, so it is recomputed at most
        // once per recalculation interval.
        if (chosen.CachedLowAtMs is not { } computedAt || nowMs - computedAt >= LowRecalculationMs || nowMs < computedAt)
        {
            chosen.CachedLow = ComputeLow1Percent(chosen);
            chosen.CachedLowAtMs = nowMs;
        }

        // The frame time is the mean over the same window as the fps, so it is exactly 1000 / fps.
        return new LiveFpsSnapshot(fps, chosen.CachedLow, windowMs / windowCount, chosen.ProcessId);
    }

    /// <summary>The mean of the slowest one percent of the last thirty seconds, as a rate -- null when
    /// there are not enough frames for the figure to be anything but the single unluckiest one.</summary>
    private static double? ComputeLow1Percent(Chain chain)
    {
        // Pauses stay out: a long stop is not one frame the low-1% is waiting for, and counting it
        // would turn every pause-on-resume into a figure near zero.
        double[] kept = chain.Frames.Skip(chain.Head).Where(value => value <= FrameStatisticsCalculator.PauseThresholdMs).ToArray();
        // This counts only frames at or below the pause threshold, so a chain with enough frames
        // can still report no low.
        if (kept.Length < MinimumLowFrames)
            return null;

        Array.Sort(kept);
        return 1000 / FrameStatisticsCalculator.MeanOfSlowest(kept, 0.01);
    }
}

/// <summary>One snapshot of the chain presenting now.</summary>
public sealed record LiveFpsSnapshot(double Fps, double? Low1PercentFps, double FrameTimeMs, int ProcessId);
