namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Lifecycle of the stored hardware profile; only Valid lets the first run skip a full scan.
/// </summary>
public enum HardwareCheckupState
{
    NeverScanned,
    Valid,
    Invalid,
    ScanFailed,
    ScanInterrupted,
    HardwareChanged,
    CapabilityChanged
}

public enum QuickHardwareIdentityStatus
{
    Identical,
    Changed,
    Partial,
    ScanRequired
}

/// <summary>
/// HardwareIdentity: a physical part differs; Capability: drivers, firmware, speeds or capability
/// flags differ; Informational: only the disks differ.
/// </summary>
public enum HardwareIdentityChangeKind
{
    HardwareIdentity,
    Capability,
    Informational
}

public sealed record HardwareCpuIdentity(
    string? Manufacturer,
    string? Model,
    string? Architecture,
    string? ProcessorId,
    int? PhysicalCoreCount,
    int? LogicalProcessorCount);
