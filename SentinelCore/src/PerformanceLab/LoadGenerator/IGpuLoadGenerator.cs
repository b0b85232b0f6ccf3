/*
 * Defines how a GPU load generator is controlled: start it with a workload kind, switch, pause,
 * resume, feed observed load back, and stop. It also provides a do-nothing implementation that
 * always reports itself unavailable.
 */
using System;

namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public interface IGpuLoadGenerator : IDisposable
{
    bool IsAvailable { get; }
    bool IsRunning { get; }
    bool IsActive { get; }
    string StatusReason { get; }

    bool Start(GpuLoadWorkloadKind kind, out string reason);

    void SwitchWorkload(GpuLoadWorkloadKind kind);

    void Pause();

    void Resume();

    void ReportObservedLoad(double? gpuLoadPercent, DateTime? sampleTimestampUtc = null);

    void Stop();

    /// <summary>
    /// This default carries only availability and StatusReason, with the stage set to "Unknown",
    /// for implementers that don't override it.
    /// </summary>
    GpuLoadGeneratorDiagnostics GetDiagnostics()
        => new(IsAvailable, "Unknown", null, null, null, null, null, null, null, null, StatusReason);
}

public sealed class NullGpuLoadGenerator : IGpuLoadGenerator
{
    /// <summary>
    /// The class keeps no state, so this one shared instance can be used anywhere.
    /// </summary>
    public static readonly NullGpuLoadGenerator Instance = new();

    public bool IsAvailable => false;

    public bool IsRunning => false;

    public bool IsActive => false;

    public string StatusReason => "Generateur de charge GPU interne non configure pour cette instance.";

    /// <summary>
    /// Start always fails and returns StatusReason as the reason.
    /// </summary>
    public bool Start(GpuLoadWorkloadKind kind, out string reason)
    {
        reason = StatusReason;
        return false;
    }

    public void SwitchWorkload(GpuLoadWorkloadKind kind) { }

    public void Pause() { }

    public void Resume() { }

    public void ReportObservedLoad(double? gpuLoadPercent, DateTime? sampleTimestampUtc = null) { }

    public void Stop() { }

    public void Dispose()
    {
    }
}
