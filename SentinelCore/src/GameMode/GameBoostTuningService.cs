/*
 * Records that capture one GPU's power limit and P0 graphics and memory clock offsets at a UTC
 * time, plus an internal plan holding optional target values.
 */
namespace Sentinel.Core.GameMode;

public sealed record NvidiaNvmlCombinedTuningSnapshot(
    string DeviceUuid,
    DateTime CapturedAtUtc,
    NvidiaNvmlPowerLimitSnapshot PowerLimit,
    NvidiaNvmlClockOffsetControlSnapshot GraphicsP0,
    NvidiaNvmlClockOffsetControlSnapshot MemoryP0) : GameBoostTuningSnapshot;

internal sealed record NvidiaNvmlCombinedTuningPlan(
    NvidiaNvmlRequestedControls Controls,
    uint? PowerLimitMilliwatts,
    int? GraphicsOffsetMhz,
    int? MemoryOffsetMhz);
