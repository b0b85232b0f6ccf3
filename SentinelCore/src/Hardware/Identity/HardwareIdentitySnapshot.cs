using System.Collections.Generic;

namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Complete normalized hardware identity.
///
/// This object contains classification data only:
/// serials, MAC addresses, UUIDs and live sensor readings are intentionally excluded.
/// </summary>
public sealed record HardwareIdentitySnapshot(
    HardwareCpuIdentity Cpu,
    IReadOnlyList<HardwareGpuIdentity> Gpus,
    HardwareMotherboardIdentity Motherboard,
    HardwareMemoryIdentity Memory,
    IReadOnlyList<HardwareStorageIdentity> Storage,
    string WindowsBuild,
    Sentinel.Core.Hardware.Checkup.HardwarePerformanceCapabilities PerformanceCapabilities);
