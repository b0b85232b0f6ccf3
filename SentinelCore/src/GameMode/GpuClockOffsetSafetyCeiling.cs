/*
 * Gives the largest positive clock offset, in MHz, allowed for each NVML clock domain.
 */
namespace Sentinel.Core.GameMode;

public static class GpuClockOffsetSafetyCeiling
{
    public const double CoreHardCapPositiveOffsetMhz = 200.0;
    public const double MemoryHardCapPositiveOffsetMhz = 1000.0;

    public static double ForDomain(NvidiaNvmlClockOffsetDomain domain)
    {
        // Memory gets 1000 MHz; any other domain falls back to the 200 MHz core cap.
        return domain == NvidiaNvmlClockOffsetDomain.Memory
            ? MemoryHardCapPositiveOffsetMhz
            : CoreHardCapPositiveOffsetMhz;
    }
}
