/*
 * Adjusts the core and memory batch sizes of a GPU load generator so the observed load settles in
 * the 90–95% band. The caller feeds the returned last-regulated timestamp into the next call, so a
 * sample whose timestamp equals the previous one does not adjust the batches twice.
 */
using System;

namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public static class GpuLoadRegulator
{
    public const double TargetLowPercent = 90.0;
    public const double TargetHighPercent = 95.0;
    public const int MinimumBatch = 1;
    public const int MaximumBatch = 4_096;

    public static Result Apply(
        int coreBatch,
        int memoryBatch,
        double? observedLoadPercent,
        DateTime? sampleTimestampUtc,
        DateTime? lastRegulatedSampleTimestampUtc)
    {
        // An unusable load, or a missing or repeated timestamp, returns the inputs unchanged with
        // Corrected false.
        if (observedLoadPercent is not { } loadPercent || double.IsNaN(loadPercent) || double.IsInfinity(loadPercent))
        {
            return new Result(coreBatch, memoryBatch, lastRegulatedSampleTimestampUtc, false);
        }

        if (sampleTimestampUtc is not { } timestamp || timestamp == lastRegulatedSampleTimestampUtc)
        {
            return new Result(coreBatch, memoryBatch, lastRegulatedSampleTimestampUtc, false);
        }

        var nextCore = coreBatch;
        var nextMemory = memoryBatch;

        // Growth adds 1 after truncation so even a batch of 1 grows (1 × 1.25 gives 2); for
        // example, 100 becomes 126 below 85% and 109 below 90%. From 90% to 95% inclusive the
        // batches stay the same, but the sample still counts as regulated.
        if (loadPercent < 85.0)
        {
            nextCore = Math.Min(MaximumBatch, (int)(coreBatch * 1.25) + 1);
            nextMemory = Math.Min(MaximumBatch, (int)(memoryBatch * 1.25) + 1);
        }
        else if (loadPercent < TargetLowPercent)
        {
            nextCore = Math.Min(MaximumBatch, (int)(coreBatch * 1.08) + 1);
            nextMemory = Math.Min(MaximumBatch, (int)(memoryBatch * 1.08) + 1);
        }
        else if (loadPercent > TargetHighPercent)
        {
            // Above 98% the batches shrink harder: 100 becomes 92 up to 98% and 85 above it, and
            // never drops below 1.
            if (loadPercent <= 98.0)
            {
                nextCore = Math.Max(MinimumBatch, (int)(coreBatch * 0.92));
                nextMemory = Math.Max(MinimumBatch, (int)(memoryBatch * 0.92));
            }
            else
            {
                nextCore = Math.Max(MinimumBatch, (int)(coreBatch * 0.85));
                nextMemory = Math.Max(MinimumBatch, (int)(memoryBatch * 0.85));
            }
        }

        return new Result(nextCore, nextMemory, timestamp, true);
    }

    public readonly record struct Result(
        int CoreBatch,
        int MemoryBatch,
        DateTime? LastRegulatedSampleTimestampUtc,
        bool Corrected);
}
