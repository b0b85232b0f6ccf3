namespace Sentinel.Core.PerformanceTest;

/// <summary>Buckets per-frame times into the average and worst frame of each slice of a session.</summary>
public static class FrameSeriesBuilder
{
    public const int MaximumBuckets = 480;
    public const double MinimumBucketSeconds = 0.25;

    /// <param name="maximumBuckets">
    /// The bucket count tracks the length of the session rather than being fixed, so timestamps carry the
    /// seconds axis. A cap is still needed for a very long capture, where buckets grow longer instead.
    /// </param>
    public static FrameSeries? Build(
        string id,
        IReadOnlyList<double> frameTimesMs,
        int maximumBuckets = MaximumBuckets)
    {
        ArgumentNullException.ThrowIfNull(frameTimesMs);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBuckets, 2);

        // Frames above 2000 ms are pauses and are dropped here as in the statistics, so the chart
        // and the figures cover the same elapsed time.
        List<double> frames = new(frameTimesMs.Count);
        foreach (double frame in frameTimesMs)
            if (double.IsFinite(frame) && frame is > 0 and <= FrameStatisticsCalculator.PauseThresholdMs)
                frames.Add(frame);
        // A run shorter than this has nothing that deserves a chart.
        if (frames.Count < 30)
            return null;

        double total = 0;
        foreach (double frame in frames) total += frame;

        // Buckets are at least 250 ms; longer sessions stretch them so there are never more than
        // maximumBuckets. For example, 600 seconds with a cap of 480 gives 1250 ms buckets.
        double bucketMs = Math.Max(250, total / maximumBuckets);
        // The total is at least 30 frames of positive time, so this is at least one bucket.
        int buckets = Math.Max(1, (int)Math.Ceiling(total / bucketMs));
        double[] sums = new double[buckets];
        int[] counts = new int[buckets];
        double[] worsts = new double[buckets];

        double elapsed = 0;
        foreach (double frame in frames)
        {
            elapsed += frame;
            // Subtracting a nanosecond keeps a frame that ends exactly on a boundary in the bucket
            // it finished; with 250 ms buckets, a frame ending at 500 ms lands in bucket 1, not 2.
            // The clamp to the last bucket absorbs rounding at the end of the total.
            int bucket = Math.Min(buckets - 1, (int)Math.Floor((elapsed - 1e-9) / bucketMs));
            if (bucket < 0) bucket = 0;
            sums[bucket] += frame;
            counts[bucket]++;
            if (frame > worsts[bucket]) worsts[bucket] = frame;
        }

        double[] averages = new double[buckets];
        double[] slowests = new double[buckets];
        for (int bucket = 0; bucket < buckets; bucket++)
        {
            averages[bucket] = counts[bucket] > 0 ? sums[bucket] / counts[bucket] : 0;
            slowests[bucket] = worsts[bucket];
        }

        // A bucket holds the frames delivered inside it. When a bucket saw nothing at all
        // -- its frames went out during a long stall -- show where the run picked back up.
        for (int bucket = buckets - 2; bucket >= 0; bucket--)
            if (counts[bucket] == 0)
            {
                averages[bucket] = averages[bucket + 1];
                slowests[bucket] = slowests[bucket + 1];
            }

        double[] ascending = frames.ToArray();
        Array.Sort(ascending);
        int count = ascending.Length;
        // For an even count the median is the mean of the two middle values.
        double median = count % 2 == 1
            ? ascending[count / 2]
            : (ascending[(count / 2) - 1] + ascending[count / 2]) / 2;

        return new FrameSeries(
            id,
            total / 1000,
            bucketMs / 1000,
            count,
            averages,
            slowests,
            total / count,
            median,
            ascending[Math.Min(count - 1, (int)Math.Ceiling(0.99 * count) - 1)],
            ascending[count - 1]);
    }
}
