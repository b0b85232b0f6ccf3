namespace Sentinel.Core.Hardware.Profiles;

/// <summary>
/// The first run wants one active profile of each type, so a value added here makes every stored set
/// incomplete until regenerated.
/// </summary>
public enum SentinelProfileType
{
    Silent,
    Balanced,
    Performance,
    GameBoost,
    Custom
}

public enum SentinelProfileStatus
{
    Ready,
    RequiresValidation,
    Validated,
    Unavailable,
    Invalidated
}

/// <summary>
/// Stored as a number. NotValidated and RequiresValidation are other names of NotCalibrated: a tuning
/// that no validation has confirmed yet.
/// </summary>
public enum SentinelTuningStatus
{
    NotCalibrated,
    Validated,
    NotValidated = NotCalibrated,
    RequiresValidation = NotCalibrated
}

public enum SentinelProfileStoreStatus
{
    Missing,
    Valid,
    Invalid
}

/// <summary>
/// Stored as a number: append new codes at the end.
/// </summary>
public enum SentinelProfileReasonCode
{
    SafePowerManagementAvailable,
    FanControlNotConfirmed,
    InsufficientCapabilities,
    SafeBaselineAvailable,
    StabilityValidationRequired,
    ThermalTelemetryUnavailable,
    GpuTuningNotConfirmed,
    CpuTuningNotConfirmed,
    PowerTuningNotConfirmed,
    UserTemplate,
    Regenerated,
    CpuChanged,
    GpuChanged,
    MotherboardChanged,
    BiosChanged,
    GpuDriverChanged,
    GpuAddedRegenerationRecommended,
    RamChanged,
    PerformanceLabValidated
}
