namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Compares frame-time sessions of a baseline and a candidate. The input is one presented frame per
/// entry: the time in milliseconds to present that frame.
///
/// A single session per side is compared with a block bootstrap over the cleaned frame times. Groups
/// of independent runs are compared through their per-run rates, with the measured spread between
/// runs pooled with a prior between-run spread.
/// </summary>
public static class PerformanceComparer
{
    /// <summary>A change smaller than this percentage is below what matters in play; inside it the
    /// comparison reports no difference, outside it reports direction with confidence.</summary>
    public const double DefaultMinimumEffectPercent = 1.5;

    /// <summary>The default two-sided confidence level of the reported intervals.</summary>
    public const double DefaultConfidenceLevel = 0.99;

    /// <summary>
    /// Bootstrap resamples per comparison. Compare rejects fewer than 100.
    /// </summary>
    public const int DefaultIterations = 1000;

    /// <summary>
    /// This is also the floor for estimated block lengths and the value reported when no blocks are
    /// used.
    /// </summary>
    public const double DefaultBlockSeconds = 2d;

    /// <summary>The "enough data" precondition for a run: PerformanceComparer.Compare reports
    /// NotEnoughData below this floor.</summary>
    public const int MinimumFrames = 1500;

    /// <summary>That floor's "enough data": PerformanceComparer.Compare reports NotEnoughData below 20
    /// seconds of frame time.</summary>
    public const double MinimumSeconds = 20d;

    /// <summary>Sessions under a minute are accepted, but the report carries
    /// <see cref="WarningShortSession"/>.</summary>
    public const double ShortSessionSeconds = 60d;

    /// <summary>A difference in average FPS beyond this percentage suggests the sessions did not run
    /// the same scene: the caller must be warned.</summary>
    public const double SceneDifferencePercent = 25d;

    /// <summary>
    /// The smaller side needs at least this many blocks, or the verdict is Inconclusive.
    /// </summary>
    public const int MinimumBlocks = 8;

    /// <summary>Multiplier applied to the estimated autocorrelation time to get the block
    /// length.</summary>
    private const double BlockLengthFactor = 1.5;

    /// <summary>Degrees of freedom given to the prior between-run spread when it is pooled with the
    /// spread measured between runs.</summary>
    public const double PriorRunNoiseDegrees = 3d;

    /// <summary>
    /// Below this many measured degrees of freedom, the group report carries WarningPriorNoise.
    /// </summary>
    public const int PriorNoiseMaximumMeasuredDegrees = 10;
    /// <summary>
    /// CompareGroups throws above this many runs on either side.
    /// </summary>
    public const int MaximumRunsPerGroup = 20;
    /// <summary>
    /// Below this many usable runs on the smaller side, the group report carries WarningFewRuns.
    /// </summary>
    public const int FewRunsPerGroup = 5;

    /// <summary>Fixed, so every reader replays the identical procedure.</summary>
    private const int Seed = 20261004;

    /// <summary>
    /// These strings are what reports carry. Changing one changes the output that callers match on.
    /// </summary>
    public const string WarningShortSession = "ShortSession";
    public const string WarningLargeDifference = "LargeDifference";
    public const string WarningTooFewBlocks = "TooFewBlocks";
    public const string WarningBetweenRunNoise = "BetweenRunNoise";
    public const string WarningFewRuns = "FewRuns";
    public const string WarningSingleRunGroup = "SingleRunGroup";
    public const string WarningRunsExcluded = "RunsExcluded";
    public const string WarningPriorNoise = "PriorNoise";

    /// <summary>
    /// Typical spread between independent runs of the same configuration: 5% for the average rate,
    /// 13% for the 1 percent low and 25% for the 0.1 percent low. These are spreads across distinct
    /// runs, not sampling error inside one timing file: resampling blocks of one recording reproduces
    /// none of this.
    /// </summary>
    public static readonly RunNoise TypicalBetweenRunNoise = new(5, 13, 25);

    /// <param name="blockSeconds">
    /// Block length in seconds for the block bootstrap. When null it is estimated from the data
    /// (see EstimateBlockSeconds), the larger of both sessions' estimates.
    /// </param>
    public static PerformanceComparison Compare(
        IReadOnlyList<double> baselineFrameTimesMs, IReadOnlyList<double> candidateFrameTimesMs,
        int iterations = DefaultIterations, double minimumEffectPercent = DefaultMinimumEffectPercent,
        double confidenceLevel = DefaultConfidenceLevel, double? blockSeconds = null,
        RunNoise? betweenRunNoise = null)
    {
        ArgumentNullException.ThrowIfNull(baselineFrameTimesMs);
        ArgumentNullException.ThrowIfNull(candidateFrameTimesMs);
        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, 100);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(confidenceLevel, 0.5);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(confidenceLevel, 1.0);
        // Null means the length is estimated. Zero or negative explicit lengths are rejected.
        if (blockSeconds is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(blockSeconds), "La longueur des blocs doit être positive.");
        }

        var baseline = Clean(baselineFrameTimesMs);
        var candidate = Clean(candidateFrameTimesMs);
        // Both sides must pass both floors after cleaning: at least MinimumFrames frames and
        // MinimumSeconds of summed frame time.
        if (baseline.Length < MinimumFrames || candidate.Length < MinimumFrames
            || baseline.Sum() / 1000 < MinimumSeconds || candidate.Sum() / 1000 < MinimumSeconds)
        {
            // No metrics are computed here. The default block length and a zero half-width are
            // reported.
            return new PerformanceComparison(
                OverallVerdict.NotEnoughData, Array.Empty<MetricComparison>(), Array.Empty<string>(),
                minimumEffectPercent, confidenceLevel, DefaultBlockSeconds, 0);
        }

        // The larger estimate is used so that blocks are long enough for the more correlated
        // session.
        var block = blockSeconds
            ?? Math.Max(EstimateBlockSeconds(baseline), EstimateBlockSeconds(candidate));
        var blockMs = block * 1000;
        var warnings = new List<string>();
        if (baseline.Sum() / 1000 < ShortSessionSeconds || candidate.Sum() / 1000 < ShortSessionSeconds)
        {
            warnings.Add(WarningShortSession);
        }

        // Stats sorts its buffer in place. The clones keep the cleaned sessions in time order,
        // which MakeBlocks and the resampling rely on.
        var full = Stats((double[])baseline.Clone(), baseline.Length);
        var variant = Stats((double[])candidate.Clone(), candidate.Length);
        if (Math.Abs(variant.Average / full.Average - 1) * 100 > SceneDifferencePercent)
        {
            warnings.Add(WarningLargeDifference);
        }

        // Blocks are cut wherever a block's worth of frame time would end, so they cover the whole
        // session and bootstrap resamples keep its length.
        var blocksA = MakeBlocks(baseline, blockMs);
        var blocksB = MakeBlocks(candidate, blockMs);
        var tooFewBlocks = Math.Min(blocksA.Count, blocksB.Count) < MinimumBlocks;
        if (tooFewBlocks)
        {
            warnings.Add(WarningTooFewBlocks);
        }

        var delta = new[] { new double[iterations], new double[iterations], new double[iterations] };
        // A resample draws exactly Count blocks, so Count times the longest block bounds its
        // length. The buffer can never overflow, whichever blocks are drawn.
        var sizeA = blocksA.Count * blocksA.Max(b => b.Length);
        var sizeB = blocksB.Count * blocksB.Max(b => b.Length);
        // Each iteration's chosen blocks are pasted back to back into a buffer and sorted there,
        // in place, where the averages and percentiles all read off it. Every iteration is
        // independent and owns its own buffers, so the iterations run in parallel.
        System.Threading.Tasks.Parallel.For(0, iterations,
            () => (a: new double[sizeA], b: new double[sizeB]),
            (i, _, buffers) =>
            {
                // Each iteration seeds from its own index, so the result does not depend on which
                // thread runs it or in what order. Both sides then draw from that one generator in
                // turn: baseline first, candidate second. Swapping those two calls changes every
                // replayed number.
                var random = new Random(Seed + i);
                var referenceRun = ResampleStats(baseline, blocksA, random, buffers.a);
                var observedRun = ResampleStats(candidate, blocksB, random, buffers.b);
                delta[0][i] = ((observedRun.Average / referenceRun.Average) - 1) * 100;
                delta[1][i] = ((observedRun.Low1 / referenceRun.Low1) - 1) * 100;
                delta[2][i] = ((observedRun.Low01 / referenceRun.Low01) - 1) * 100;
                return buffers;
            },
            _ => { });

        // This marks that the intervals include an assumed spread, not a measured one.
        if (betweenRunNoise != null)
        {
            warnings.Add(WarningBetweenRunNoise);
        }

        var metrics = new List<MetricComparison>
        {
            Build("AverageFps", full.Average, variant.Average, delta[0], minimumEffectPercent, confidenceLevel,
                  betweenRunNoise?.AveragePercent ?? 0),
            Build("Low1PercentFps", full.Low1, variant.Low1, delta[1], minimumEffectPercent, confidenceLevel,
                  betweenRunNoise?.Low1Percent ?? 0),
            Build("Low01PercentFps", full.Low01, variant.Low01, delta[2], minimumEffectPercent, confidenceLevel,
                  betweenRunNoise?.Low01Percent ?? 0)
        };

        // With too few blocks the bootstrap interval is not trusted, so the overall verdict is
        // forced to Inconclusive. The per-metric verdicts are still reported.
        var overall = tooFewBlocks ? OverallVerdict.Inconclusive : Decide(metrics[0].Verdict, metrics[1].Verdict);
        // The reported half-width is the one for average FPS only.
        var halfWidth = betweenRunNoise == null
            ? 0
            : BetweenRunHalfWidthPercent(betweenRunNoise.AveragePercent, confidenceLevel);
        return new PerformanceComparison(overall, metrics, warnings, minimumEffectPercent, confidenceLevel, block,
                                         halfWidth);
    }

    /// <param name="baselineRuns">
    /// Each element is one independent run of the same configuration (typically: a separate process
    /// launch). Elements below MinimumFrames or MinimumSeconds are dropped: they cannot support an
    /// estimate.
    /// </param>
    public static PerformanceComparison CompareGroups(
        IReadOnlyList<IReadOnlyList<double>> baselineRuns, IReadOnlyList<IReadOnlyList<double>> candidateRuns,
        double minimumEffectPercent = DefaultMinimumEffectPercent, double confidenceLevel = DefaultConfidenceLevel)
    {
        ArgumentNullException.ThrowIfNull(baselineRuns);
        ArgumentNullException.ThrowIfNull(candidateRuns);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(confidenceLevel, 0.5);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(confidenceLevel, 1.0);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumEffectPercent);
        // More runs than this are rejected outright rather than trimmed.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(baselineRuns.Count, MaximumRunsPerGroup);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(candidateRuns.Count, MaximumRunsPerGroup);
        var baseline = UsableRuns(baselineRuns);
        var candidate = UsableRuns(candidateRuns);
        // These are runs dropped by UsableRuns, from both sides together.
        var excluded = baselineRuns.Count - baseline.Count + candidateRuns.Count - candidate.Count;
        if (baseline.Count == 0 || candidate.Count == 0)
        {
            return new PerformanceComparison(
                OverallVerdict.NotEnoughData, Array.Empty<MetricComparison>(),
                excluded > 0 ? new[] { WarningRunsExcluded } : Array.Empty<string>(),
                minimumEffectPercent, confidenceLevel, DefaultBlockSeconds, 0)
            { BaselineRuns = baseline.Count, CandidateRuns = candidate.Count };
        }

        // With one usable run per side, fall back to the block-bootstrap comparison of the two
        // recordings, widened by the typical between-run spread.
        if (baseline.Count == 1 && candidate.Count == 1)
        {
            var paired = Compare(baseline[0], candidate[0], minimumEffectPercent: minimumEffectPercent,
                                 confidenceLevel: confidenceLevel, betweenRunNoise: TypicalBetweenRunNoise);
            // The warning is appended to the paired result, whose warnings already include
            // BetweenRunNoise.
            return excluded > 0 ? paired with { Warnings = paired.Warnings.Concat(new[] { WarningRunsExcluded }).ToArray() } : paired;
        }

        var baselineStats = baseline.Select(run => Stats((double[])run.Clone(), run.Length)).ToArray();
        var candidateStats = candidate.Select(run => Stats((double[])run.Clone(), run.Length)).ToArray();
        var metrics = new[]
        {
            GroupMetric("AverageFps", baselineStats.Select(s => s.Average).ToArray(), candidateStats.Select(s => s.Average).ToArray(),
                        TypicalBetweenRunNoise.AveragePercent, minimumEffectPercent, confidenceLevel, out var averageSpread),
            GroupMetric("Low1PercentFps", baselineStats.Select(s => s.Low1).ToArray(), candidateStats.Select(s => s.Low1).ToArray(),
                        TypicalBetweenRunNoise.Low1Percent, minimumEffectPercent, confidenceLevel, out _),
            GroupMetric("Low01PercentFps", baselineStats.Select(s => s.Low01).ToArray(), candidateStats.Select(s => s.Low01).ToArray(),
                        TypicalBetweenRunNoise.Low01Percent, minimumEffectPercent, confidenceLevel, out _)
        };

        var warnings = new List<string>();
        if (baseline.Concat(candidate).Any(run => run.Sum() / 1000 < ShortSessionSeconds))
        {
            warnings.Add(WarningShortSession);
        }

        // In the group path the scene check uses the difference between the group means of average
        // FPS.
        if (Math.Abs(metrics[0].DeltaPercent) > SceneDifferencePercent)
        {
            warnings.Add(WarningLargeDifference);
        }

        if (Math.Min(baseline.Count, candidate.Count) < FewRunsPerGroup)
        {
            warnings.Add(WarningFewRuns);
        }

        // Fewer than 10 measured degrees of freedom means the prior spread still carries notable
        // weight in the interval.
        if (baseline.Count + candidate.Count - 2 < PriorNoiseMaximumMeasuredDegrees)
        {
            warnings.Add(WarningPriorNoise);
        }

        if (baseline.Count == 1 || candidate.Count == 1)
        {
            warnings.Add(WarningSingleRunGroup);
        }

        if (excluded > 0)
        {
            warnings.Add(WarningRunsExcluded);
        }

        return new PerformanceComparison(Decide(metrics[0].Verdict, metrics[1].Verdict), metrics, warnings,
            minimumEffectPercent, confidenceLevel, DefaultBlockSeconds, 0)
        { BaselineRuns = baseline.Count, CandidateRuns = candidate.Count, MeasuredRunSpreadPercent = averageSpread };
    }

    private static List<double[]> UsableRuns(IReadOnlyList<IReadOnlyList<double>> runs)
    {
        var usable = new List<double[]>();
        foreach (var run in runs)
        {
            var cleaned = Clean(run);
            if (cleaned.Length >= MinimumFrames && cleaned.Sum() / 1000 >= MinimumSeconds)
            {
                usable.Add(cleaned);
            }
        }

        return usable;
    }

    /// <summary>
    /// One metric from independent runs: the relative spread of the runs around their group means is
    /// pooled with the prior between-run spread, weighted by degrees of freedom, and a Student t
    /// quantile of the pooled freedom turns it into a proportional interval on the percentage
    /// difference of the group means.
    /// </summary>
    private static MetricComparison GroupMetric(
        string metric, double[] baseline, double[] candidate, double priorStandardDeviationPercent,
        double minimumEffectPercent, double confidenceLevel, out double measuredSpreadPercent)
    {
        var baselineMean = baseline.Average();
        var candidateMean = candidate.Average();
        // The delta is the ratio of the group means of per-run rates, not a mean of per-run
        // ratios.
        var delta = ((candidateMean / baselineMean) - 1) * 100;
        var measured = RelativeSquares(baseline, baselineMean) + RelativeSquares(candidate, candidateMean);
        var pooledTrials = baseline.Length + candidate.Length - 2;
        // This is only reported, not used in the interval. It is zero when there is no measured
        // degree of freedom.
        measuredSpreadPercent = pooledTrials > 0 ? Math.Sqrt(measured / pooledTrials) * 100 : 0;
        var priorFraction = priorStandardDeviationPercent / 100;
        var degreesOfFreedom = PriorRunNoiseDegrees + pooledTrials;
        // Example: with a 5% prior, 3 prior degrees and 3 runs per side (4 measured degrees), the
        // variance is (3 × 0.0025 + measured) / 7. The prior dominates until the runs have many
        // degrees of freedom.
        var variance = (PriorRunNoiseDegrees * priorFraction * priorFraction + measured) / degreesOfFreedom;
        // The pooled degrees include the prior's 3, so the t quantile stays finite even with one
        // run on a side.
        var quantile = StudentT.Quantile(1 - ((1 - confidenceLevel) / 2), degreesOfFreedom);
        // The interval is proportional. The pooled relative spread is scaled by the ratio of the
        // means, so it is expressed as a percentage of the baseline mean, like delta.
        var halfWidth = quantile * (candidateMean / baselineMean) * Math.Sqrt(variance * ((1.0 / baseline.Length) + (1.0 / candidate.Length))) * 100;
        var low = delta - halfWidth;
        var high = delta + halfWidth;
        return new MetricComparison(metric, baselineMean, candidateMean, delta, low, high, Judge(low, high, minimumEffectPercent));
    }

    private static double RelativeSquares(double[] values, double mean) =>
        values.Sum(value => ((value - mean) / mean) * ((value - mean) / mean));

    /// <summary>
    /// Half-width, in percent, of the interval for the difference between two single runs whose
    /// run-to-run standard deviation is given: the normal quantile at the confidence level times the
    /// deviation times √2, the two runs' errors being independent. Zero when no spread is given.
    /// </summary>
    public static double BetweenRunHalfWidthPercent(double singleRunStandardDeviationPercent, double confidenceLevel) =>
        singleRunStandardDeviationPercent <= 0
            ? 0
            : NormalQuantile(1 - (1 - confidenceLevel) / 2) * singleRunStandardDeviationPercent * Math.Sqrt(2);

    /// <summary>
    /// Inverse of the standard normal cumulative distribution (Acklam's rational approximation,
    /// absolute error under 1.2x10⁻⁹): the quantile that makes <c>p</c> the fraction of draws
    /// below.
    /// </summary>
    internal static double NormalQuantile(double p)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(p, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(p, 1);
        double[] a = { -3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02, 1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00 };
        double[] b = { -5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02, 6.680131188771972e+01, -1.328068155288572e+01 };
        double[] c = { -7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00, -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00 };
        double[] d = { 7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00, 3.754408661907416e+00 };
        // The tails use a separate form in the log of the tail probability. The upper tail mirrors
        // the lower one with its sign flipped.
        if (p < 0.02425)
        {
            var x = Math.Sqrt(-2 * Math.Log(p));
            return (((((c[0] * x + c[1]) * x + c[2]) * x + c[3]) * x + c[4]) * x + c[5]) / ((((d[0] * x + d[1]) * x + d[2]) * x + d[3]) * x + 1);
        }

        if (p > 0.97575)
        {
            var x = Math.Sqrt(-2 * Math.Log(1 - p));
            return -(((((c[0] * x + c[1]) * x + c[2]) * x + c[3]) * x + c[4]) * x + c[5]) / ((((d[0] * x + d[1]) * x + d[2]) * x + d[3]) * x + 1);
        }

        var q = p - 0.5;
        var r = q * q;
        return (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q / (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1);
    }

    /// <summary>
    /// Estimates the autocorrelation time from the mean frame times of consecutive one-second
    /// windows: one plus twice the sum of the positive lag correlations, up to a quarter of the
    /// windows. The block length is that time scaled by BlockLengthFactor, never below
    /// DefaultBlockSeconds.
    /// </summary>
    internal static double EstimateBlockSeconds(double[] frameTimesMs)
    {
        var windows = new List<double>();
        var elapsed = 0d;
        var count = 0;
        foreach (var frame in frameTimesMs)
        {
            elapsed += frame;
            count++;
            // Each window ends on the frame that crosses one second. A trailing partial window is
            // dropped.
            if (elapsed >= 1000)
            {
                windows.Add(elapsed / count);
                elapsed = 0;
                count = 0;
            }
        }

        var n = windows.Count;
        // With fewer than 12 one-second windows the correlation is too poorly estimated, so the
        // default is used. A session with no variation between windows also takes the default.
        if (n < 12)
        {
            return DefaultBlockSeconds;
        }

        var mean = windows.Average();
        var denominator = windows.Sum(value => (value - mean) * (value - mean));
        if (denominator <= 0)
        {
            return DefaultBlockSeconds;
        }

        var time = 1.0;
        for (var k = 1; k <= n / 4; k++)
        {
            var numerator = 0d;
            for (var i = 0; i + k < n; i++)
            {
                numerator += (windows[i] - mean) * (windows[i + k] - mean);
            }

            var correlation = numerator / denominator;
            // The sum stops at the first non-positive correlation, so noisy negative lags cannot
            // shrink the time below 1.
            if (correlation <= 0)
            {
                break;
            }

            time += 2 * correlation;
        }

        // Example: lag correlations 0.5 then 0.3 then a negative one give 1 + 2 × 0.8 = 2.6. Times
        // 1.5, that is a 3.9-second block.
        return Math.Max(DefaultBlockSeconds, BlockLengthFactor * time);
    }

    /// <summary>
    /// Only the average and the 1 percent low decide. The 0.1 percent low is reported but never
    /// changes the overall verdict. Any disagreement in direction gives Mixed.
    /// </summary>
    internal static OverallVerdict Decide(MetricVerdict average, MetricVerdict low1)
    {
        var better = average == MetricVerdict.Better || low1 == MetricVerdict.Better;
        var worse = average == MetricVerdict.Worse || low1 == MetricVerdict.Worse;
        if (better && worse)
        {
            return OverallVerdict.Mixed;
        }

        if (better)
        {
            return OverallVerdict.Better;
        }

        if (worse)
        {
            return OverallVerdict.Worse;
        }

        // An inconclusive metric with no opposing direction leaves the whole comparison
        // Inconclusive, not NoDifference.
        return average == MetricVerdict.NoDifference && low1 == MetricVerdict.NoDifference
            ? OverallVerdict.NoDifference
            : OverallVerdict.Inconclusive;
    }

    /// <summary>
    /// Better or Worse needs the whole interval beyond the minimum effect. NoDifference needs the
    /// whole interval inside it. An interval that straddles a boundary is Inconclusive.
    /// </summary>
    internal static MetricVerdict Judge(double ciLowPercent, double ciHighPercent, double minimumEffectPercent) =>
        ciLowPercent > minimumEffectPercent ? MetricVerdict.Better
        : ciHighPercent < -minimumEffectPercent ? MetricVerdict.Worse
        : ciLowPercent >= -minimumEffectPercent && ciHighPercent <= minimumEffectPercent ? MetricVerdict.NoDifference
        : MetricVerdict.Inconclusive;

    private static MetricComparison Build(
        string metric, double baseline, double candidate, double[] bootstrapDeltas,
        double minimumEffectPercent, double confidenceLevel, double betweenRunNoisePercent)
    {
        var sorted = (double[])bootstrapDeltas.Clone();
        Array.Sort(sorted);
        var tail = (1 - confidenceLevel) / 2;
        // Example: with 1000 iterations at 0.99, the tail is 0.005. Floor(0.005 × 999) = 4 and
        // ceil(0.995 × 999) = 995, so the interval runs from the 5th to the 996th sorted delta.
        // Rounding outward never narrows it.
        var low = sorted[(int)Math.Floor(tail * (sorted.Length - 1))];
        var high = sorted[(int)Math.Ceiling((1 - tail) * (sorted.Length - 1))];
        var delta = ((candidate / baseline) - 1) * 100;
        (low, high) = WidenForBetweenRunNoise(delta, low, high, betweenRunNoisePercent, confidenceLevel);
        return new MetricComparison(metric, baseline, candidate, delta, low, high,
                                    Judge(low, high, minimumEffectPercent));
    }

    /// <summary>
    /// Widens an interval around <paramref name="delta"/> by the between-run half-width, added in
    /// quadrature to each side's distance from the point estimate. Without a between-run spread the
    /// interval is returned unchanged.
    /// </summary>
    internal static (double Low, double High) WidenForBetweenRunNoise(
        double delta, double low, double high, double singleRunStandardDeviationPercent, double confidenceLevel)
    {
        var halfWidth = BetweenRunHalfWidthPercent(singleRunStandardDeviationPercent, confidenceLevel);
        // Example: delta 2, low -1, high 4, with a 5% spread at 0.99. The half-width is about
        // 2.576 × 5 × 1.414 ≈ 18.2, giving roughly -16.5 to 20.3. Each side keeps its own
        // asymmetry.
        return halfWidth <= 0
            ? (low, high)
            : (delta - Math.Sqrt(((delta - low) * (delta - low)) + (halfWidth * halfWidth)),
               delta + Math.Sqrt(((high - delta) * (high - delta)) + (halfWidth * halfWidth)));
    }

    /// <summary>
    /// Frames that are non-finite, zero or negative, or longer than 2000 ms are dropped before any
    /// count or duration check. The floors therefore apply to cleaned data.
    /// </summary>
    private static double[] Clean(IReadOnlyList<double> frameTimesMs) =>
        frameTimesMs.Where(value => double.IsFinite(value) && value > 0 && value <= FrameStatisticsCalculator.PauseThresholdMs).ToArray();

    /// <summary>
    /// Cuts the session into consecutive blocks of the requested length; a too-small tail joins the
    /// previous block, and a session shorter than one block is a single block. With fewer than
    /// <see cref="MinimumBlocks"/> blocks the result carries <see cref="WarningTooFewBlocks"/> and
    /// the verdict is inconclusive.
    /// </summary>
    private static List<(int Start, int Length)> MakeBlocks(double[] frameTimesMs, double blockMs)
    {
        var blocks = new List<(int Start, int Length)>();
        var start = 0;
        var elapsed = 0d;
        for (var i = 0; i < frameTimesMs.Length; i++)
        {
            elapsed += frameTimesMs[i];
            if (elapsed >= blockMs)
            {
                blocks.Add((start, i - start + 1));
                start = i + 1;
                elapsed = 0;
            }
        }

        if (start < frameTimesMs.Length)
        {
            // A tail shorter than half a block is merged into the previous block, so no tiny block
            // can be drawn as often as a full one. Otherwise the tail becomes its own block.
            if (blocks.Count > 0 && elapsed < blockMs / 2)
            {
                var (blockStart, count) = blocks[^1];
                blocks[^1] = (blockStart, count + frameTimesMs.Length - start);
            }
            else
            {
                blocks.Add((start, frameTimesMs.Length - start));
            }
        }

        return blocks;
    }

    /// <summary>
    /// One resampled session: blocks drawn with replacement, pasted back to back into the
    /// iteration's own buffer, and the averages and percentiles read off that.
    /// </summary>
    private static (double Average, double Low1, double Low01) ResampleStats(
        double[] frameTimesMs, List<(int Start, int Length)> blocks, Random random, double[] buffer)
    {
        var count = 0;
        for (var i = 0; i < blocks.Count; i++)
        {
            var (start, length) = blocks[random.Next(blocks.Count)];
            Array.Copy(frameTimesMs, start, buffer, count, length);
            count += length;
        }

        return Stats(buffer, count);
    }

    /// <summary>
    /// Average FPS, the 1 percent low and the 0.1 percent low (FPS from the mean time of the slowest
    /// 1% and 0.1% of frames) of the first <paramref name="count"/> frames. The average is frames
    /// over total time, never an average of FPS rates. Sorts that part of the buffer in place.
    /// </summary>
    private static (double Average, double Low1, double Low01) Stats(double[] buffer, int count)
    {
        var sum = 0d;
        for (var i = 0; i < count; i++)
        {
            sum += buffer[i];
        }

        // Sorting happens after the sum, and only the first count entries are sorted. Entries past
        // count in a reused buffer are left untouched.
        Array.Sort(buffer, 0, count);
        double Slowest(double fraction)
        {
            // At least one frame is always taken. With 1500 frames, the 0.1% low uses ceil(1.5) =
            // 2 frames.
            var take = Math.Max(1, (int)Math.Ceiling(count * fraction));
            var total = 0d;
            for (var i = count - take; i < count; i++)
            {
                total += buffer[i];
            }

            return total / take;
        }

        // The average is frames over total time. For example, 3000 frames in 50000 ms gives 60
        // FPS, not the mean of per-frame rates.
        return (count / (sum / 1000), 1000 / Slowest(0.01), 1000 / Slowest(0.001));
    }
}
