namespace Sentinel.Core.GameMode;

/// <summary>
/// A redacted value or control symbol exposed by a tuning provider. Provider identifiers are
/// correlation hints only; this type intentionally has no path, process, or driver-index fields.
/// </summary>
public abstract record GameBoostTuningSnapshot;

/// <summary>
/// Status, Value and Unit describe one reading; Value is nullable, so an Unknown or unavailable
/// reading carries no number instead of a zero.
/// </summary>
public sealed record GameBoostReadCapability(
    GameBoostReadCapabilityStatus Status,
    double? Value,
    string Unit,
    string? SourceSensorId,
    GameBoostControlState? ControlState = null)
{
    /// <summary>
    /// Builds a placeholder that keeps only the unit, so callers can show "W" or "A" without
    /// claiming a reading or a source sensor.
    /// </summary>
    public static GameBoostReadCapability Unknown(string unit) =>
        new(GameBoostReadCapabilityStatus.Unknown, Value: null, unit, SourceSensorId: null);
}

/// <summary>A provider-relative mode and software value. No driver index or path is retained.</summary>
public sealed record GameBoostControlState(
    string Mode,
    double SoftwareValue,
    double MinimumSoftwareValue,
    double MaximumSoftwareValue)
{
    /// <summary>
    /// Optional step between software values; null means no step is stated, so callers must not
    /// assume increments such as 1.0.
    /// </summary>
    public double? SoftwareQuantum { get; init; }
}

public sealed record GameBoostTuningReadCapabilities(
    GameBoostReadCapability CoreClock,
    GameBoostReadCapability MemoryClock,
    GameBoostReadCapability Voltage,
    GameBoostReadCapability PowerLimit,
    GameBoostReadCapability FanControl)
{
    // Game Mode has no trusted provider to expose these currently. Keep them explicitly
    // Unknown instead of implying support or inventing a numeric fallback.
    public GameBoostReadCapability CpuPackagePowerTracking { get; init; } =
        GameBoostReadCapability.Unknown("W");
    /// <summary>
    /// Thermal and electrical design current share the unit "A" but stay separate readings.
    /// </summary>
    public GameBoostReadCapability CpuThermalDesignCurrent { get; init; } =
        GameBoostReadCapability.Unknown("A");
    public GameBoostReadCapability CpuElectricalDesignCurrent { get; init; } =
        GameBoostReadCapability.Unknown("A");
}

/// <summary>
/// Redacted provider snapshot. Vendor/DeviceId/DeviceName may be logged only as sanitized
/// identifiers; no paths or driver indexes are part of the contract.
/// </summary>
public sealed record GameBoostTuningProviderDescriptor(
    string Vendor,
    string? DeviceId,
    string? DeviceName,
    bool IsInitialized,
    GameBoostTuningReadCapabilities ReadCapabilities);

/// <summary>
/// Error is optional and defaults to null; Reason is always required, even when IsSupported is
/// true.
/// </summary>
public sealed record GameBoostTuningSupportResult(
    bool IsSupported,
    string Reason,
    string? Error = null);
