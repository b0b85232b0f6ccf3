using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Snapshot AMD CPU pour GameBoost : les trois limites d'alimentation du package.
/// PPT en W, TDC en A, EDC en A.
/// </summary>
public sealed record AmdCpuTuningSnapshot(
    string DeviceId,
    DateTime CapturedAtUtc,
    double? PackagePowerTrackingWatts,
    double? ThermalDesignCurrentAmps,
    double? ElectricalDesignCurrentAmps)
    : GameBoostTuningSnapshot;
