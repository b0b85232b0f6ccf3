/*
 * Records one GPU load sample with its time, busy state and whether it counts toward coverage.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabGpuLoadSampleTrace(
    DateTime TimestampUtc,
    double? GpuLoadPercent,
    bool IsBusy,
    bool IncludedInCoverage);
