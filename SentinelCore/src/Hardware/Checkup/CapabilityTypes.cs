namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Unknown means the check could not decide, which is not the same as Unsupported.
/// </summary>
public enum CapabilitySupport
{
    Unknown,
    Supported,
    PartiallySupported,
    Unsupported
}

/// <summary>
/// Whether a profile, tuning, control or measurement can be offered; RequiresValidation means it
/// exists but must pass a stability validation first.
/// </summary>
public enum PerformanceCapabilityAvailability
{
    Unavailable,
    Available,
    RequiresValidation,
    Validated
}

/// <summary>
/// Partial means some sources failed while a usable snapshot was still built.
/// </summary>
public enum HardwareCapabilityStatus
{
    Complete,
    Partial,
    Failed
}

/// <summary>
/// Check-up stages in the order the scanner runs them.
/// </summary>
public enum HardwareCheckupStage
{
    Initializing,
    Windows,
    Cpu,
    Gpu,
    Memory,
    Motherboard,
    Storage,
    Sensors,
    Cooling,
    Power,
    PerformanceCapabilities,
    Finalizing
}
