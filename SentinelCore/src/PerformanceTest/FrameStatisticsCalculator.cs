namespace Sentinel.Core.PerformanceTest;

/// <summary>Statistics over one application's recorded frame times, in milliseconds.</summary>
public static class FrameStatisticsCalculator
{
    /// <summary>A frame time above this is a pause rather than a frame; it is counted apart and
    /// left out of the elapsed time.</summary>
    public const double PauseThresholdMs = 2000;

    public const double HitchThresholdMs = 100;

    /// <summary>Fewer frames than this is a dying session, not a measurement.</summary>
    public const int MinimumFrames = 30;

    /// <summary>
    /// <paramref name="frameTimesMs"/> are the successive frame times of the monitored application.
    /// A frame longer than <see cref="PauseThresholdMs"/> is excluded, because counting it in the
    /// elapsed time would simply drag the rate down with idle.
    ///
    /// <para><paramref name="droppedFrames"/> is the number of frames the application dropped, and it
    /// is reported apart as given.</para>
    /// </summary>
    public static FrameStatistics? Calculate(IReadOnlyList<double> frameTimesMs, int droppedFrames = 0)
    {
        ArgumentNullException.ThrowIfNull(frameTimesMs);

        List<double> kept = new(frameTimesMs.Count);
        int pausedFrames = 0;

        foreach (double frame in frameTimesMs)
        {
            if (!double.IsFinite(frame) || frame <= 0)
                continue;

            // Pauses are counted before the minimum-frame check, but only the kept frames decide
            // whether a result exists.
            if (frame > PauseThresholdMs)
            {
                pausedFrames++;
                continue;
            }

            kept.Add(frame);
        }

        if (kept.Count < MinimumFrames)
            return null;

        double[] ascending = kept.ToArray();
        Array.Sort(ascending);

        int n = ascending.Length;
        double elapsedMs = kept.Sum();
        double median = n % 2 == 1
            ? ascending[n / 2]
            : (ascending[(n / 2) - 1] + ascending[n / 2]) / 2;
        double mean = elapsedMs / n;
        // Population variance, divided by n and not n - 1, over the kept frames only.
        double variance = kept.Sum(value => (value - mean) * (value - mean)) / n;

        return new FrameStatistics(
            FrameCount: n,
            ElapsedSeconds: elapsedMs / 1000,
            AverageFps: n / (elapsedMs / 1000),
            MedianFps: 1000 / median,
            OnePercentLowFps: 1000 / MeanOfSlowest(ascending, 0.01),
            PointOnePercentLowFps: 1000 / MeanOfSlowest(ascending, 0.001),
            P99FrameTimeMs: ascending[Math.Min(n - 1, (int)Math.Ceiling(0.99 * n) - 1)],
            StandardDeviationMs: Math.Sqrt(variance),
            HitchPercentage: HitchThresholdMs * kept.Count(value => value > 2 * median) / n,
            LongFrames: kept.Count(value => value > HitchThresholdMs),
            PausedFrames: pausedFrames,
            DroppedFrames: droppedFrames,
            PerSecond: PerSecond(kept));
    }

    internal static double MeanOfSlowest(double[] sortedAscending, double fraction)
    {
        int n = sortedAscending.Length;
        // At least one frame is always averaged, so with fewer than 100 frames the 1% low is the
        // single slowest. For example, 1000 frames at 0.01 average the slowest 10.
        int count = Math.Max(1, (int)Math.Ceiling(n * fraction));

        double sum = 0;
        // The slowest frames sit at the end of an ascending array.
        for (int i = n - count; i < n; i++)
            sum += sortedAscending[i];
        return sum / count;
    }

    /// <summary>
    /// One figure per elapsed second: frames are counted until their frame times add up to a second,
    /// and the rate is the count over the actual time those frames took.
    /// </summary>
    private static IReadOnlyList<double> PerSecond(List<double> frameTimesMs)
    {
        List<double> samples = [];
        double elapsedMs = 0;
        int framesInSecond = 0;

        foreach (double frame in frameTimesMs)
        {
            elapsedMs += frame;
            framesInSecond++;

            // A second closes on the frame that reaches 1000 ms, so its rate uses the real span;
            // 31 frames totalling 1010 ms give about 30.7.
            if (elapsedMs >= 1000)
            {
                samples.Add(framesInSecond / (elapsedMs / 1000));
                elapsedMs = 0;
                framesInSecond = 0;
            }
        }

        // The remainder of the present second stays a bar too, but only when it holds enough session
        // to be a figure at all; thirty milliseconds of it is a rate of whatever a handful of frames
        // happened to last, and the chart reads that as the frame-rate falling away at the end.
        if (elapsedMs >= 500)
            samples.Add(framesInSecond / (elapsedMs / 1000));

        return samples;
    }
}
