/*
 * Bundles the results of one hardware checkup into an immutable positional record, with
 * per-component details alongside the performance capabilities derived from them.
 */
using System.Collections.Generic;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Gpus is a list, so it can hold several adapters or none.
/// </summary>
public sealed record HardwareCapabilitySnapshot(
    WindowsCapabilityInfo Windows,
    CpuCapabilityInfo Cpu,
    IReadOnlyList<GpuCapabilityInfo> Gpus,
    MemoryCapabilityInfo Memory,
    MotherboardCapabilityInfo Motherboard,
    StorageReadResult Storage,
    HardwareSensorSummary Sensors,
    CoolingCapabilityInfo Cooling,
    PowerCapabilityInfo Power,
    HardwarePerformanceCapabilities PerformanceCapabilities);
