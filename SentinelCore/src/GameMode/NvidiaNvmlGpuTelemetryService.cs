/*
 * Records holding NVIDIA GPU power-limit data from NVML: a public tuning snapshot, plus internal
 * records for device identity and limit state.
 */
using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Snapshot of one device's limits, all in milliwatts, stamped with a UTC capture time.
/// </summary>
public sealed record NvidiaNvmlPowerLimitSnapshot(
    string DeviceUuid,
    DateTime CapturedAtUtc,
    uint CurrentLimitMilliwatts,
    uint DefaultLimitMilliwatts,
    uint MinimumLimitMilliwatts,
    uint MaximumLimitMilliwatts) : GameBoostTuningSnapshot;

internal sealed record NvidiaNvmlDeviceIdentity(string Uuid, string Name);

internal sealed record NvidiaNvmlPowerLimitState(
    string Uuid,
    string Name,
    uint CurrentLimitMilliwatts,
    uint DefaultLimitMilliwatts,
    uint MinimumLimitMilliwatts,
    uint MaximumLimitMilliwatts);
