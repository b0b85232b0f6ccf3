using System.Runtime.InteropServices;

namespace Sentinel.Core.GameMode;

public enum NvidiaNvmlClockOffsetStatus
{
    Unknown,
    Supported,
    Unsupported
}

/// <summary>
/// Values are NVML's nvmlClockType_t, passed as is to the clock-offset calls.
/// </summary>
public enum NvidiaNvmlClockOffsetDomain
{
    Graphics = 0,
    Memory = 2
}

[Flags]
public enum NvidiaNvmlRequestedControls
{
    None = 0,
    PowerLimit = 1,
    GraphicsOffset = 2,
    MemoryOffset = 4
}

/// <summary>
/// NVML's nvmlClockOffset_v1_t (24 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NvidiaNvmlClockOffsetV1
{
    public uint Version;
    public uint Type;
    public uint PState;
    public int ClockOffsetMhz;
    public int MinimumOffsetMhz;
    public int MaximumOffsetMhz;
}

internal interface INvidiaNvmlClockOffsetApi
{
    bool IsClockOffsetExportAvailable { get; }

    NvidiaNvmlClockProbeIdentity InitializeClockDevice(string uuid);

    NvidiaNvmlClockOffsetRawResult GetClockOffsets(NvidiaNvmlClockOffsetDomain domain, int pState, uint structureVersion);
}

internal interface INvidiaNvmlClockOffsetWriteApi : INvidiaNvmlClockOffsetApi
{
    bool HasClockOffsetWritePermission { get; }

    bool IsClockOffsetSetterExportAvailable { get; }

    /// <summary>Returns the NVML return code; 0 is success.</summary>
    int SetClockOffsets(NvidiaNvmlClockOffsetDomain domain, int pState, int offsetMhz, uint structureVersion);
}

internal interface INvidiaNvmlPowerLimitApi : IDisposable
{
    bool HasWritePermission { get; }

    IReadOnlyList<NvidiaNvmlDeviceIdentity> DiscoverDevices();

    NvidiaNvmlPowerLimitState InitializeDevice(string uuid);

    NvidiaNvmlPowerLimitState ReadPowerLimitState();

    void SetPowerLimit(uint limitMilliwatts);
}

internal interface INvidiaGameBoostTelemetrySource : IDisposable
{
    NvidiaGameBoostDevice Initialize(string deviceId);

    NvidiaGameBoostReadout Read();
}
