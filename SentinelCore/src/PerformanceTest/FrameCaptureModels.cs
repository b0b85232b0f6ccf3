namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// The frames of one process and swap chain read from a capture, with the rows read and rejected in
/// the whole file.
/// </summary>
public sealed record FrameCapture(
    string Application,
    int ProcessId,
    IReadOnlyList<double> FrameTimesMs,
    int DroppedFrames,
    int RowsRead,
    int RowsRejected);

/// <summary>
/// Figures of one recording, computed by <see cref="FrameStatisticsCalculator"/>; pauses are left out of
/// the elapsed time.
/// </summary>
public sealed record FrameStatistics(
    int FrameCount,
    double ElapsedSeconds,
    double AverageFps,
    double MedianFps,
    double OnePercentLowFps,
    double PointOnePercentLowFps,
    double P99FrameTimeMs,
    double StandardDeviationMs,
    double HitchPercentage,
    int LongFrames,
    int PausedFrames,
    int DroppedFrames,
    IReadOnlyList<double> PerSecond)
{
    /// <summary>The recorded duration a session reports: the elapsed time of its kept frames.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double DurationSeconds => ElapsedSeconds;
}

/// <summary>
/// Chart data of one session built by <see cref="FrameSeriesBuilder"/>: the average and worst frame
/// time of each bucket, and the figures of the whole run.
/// </summary>
public sealed record FrameSeries(
    string Id,
    double DurationSeconds,
    double BucketSeconds,
    int FrameCount,
    IReadOnlyList<double> AverageFrameTimesMs,
    IReadOnlyList<double> WorstFrameTimesMs,
    double AverageFrameTimeMs,
    double MedianFrameTimeMs,
    double P99FrameTimeMs,
    double MaxFrameTimeMs);
