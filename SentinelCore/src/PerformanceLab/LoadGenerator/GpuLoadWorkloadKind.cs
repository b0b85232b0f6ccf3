/*
 * Selects what a GPU load run stresses: the core, memory, or a mix.
 */
namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public enum GpuLoadWorkloadKind
{
    Core,
    Memory,
    Mixed
}
