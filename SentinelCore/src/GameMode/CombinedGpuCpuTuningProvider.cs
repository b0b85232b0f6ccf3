using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>
/// The two halves captured together; a null half was not captured.
/// </summary>
public sealed record CombinedGpuCpuTuningSnapshot(
    GameBoostTuningSnapshot? Gpu,
    GameBoostTuningSnapshot? Cpu) : GameBoostTuningSnapshot;

/// <summary>
/// Drives a GPU provider and an optional CPU provider as one: the GPU half gets the GPU, power and
/// fan values, the CPU half the CPU values. Apply stops at the first failing half; Restore tries both.
/// </summary>
public sealed class CombinedGpuCpuTuningProvider : IGameBoostTuningProvider, IGameBoostTuningDiscoveryProvider, IDisposable
{
    public CombinedGpuCpuTuningProvider(IGameBoostTuningProvider gpuProvider, IGameBoostTuningProvider? cpuProvider)
    {
        GpuProvider = gpuProvider ?? throw new ArgumentNullException(nameof(gpuProvider));
        CpuProvider = cpuProvider;
    }

    public IGameBoostTuningProvider GpuProvider { get; }

    public IGameBoostTuningProvider? CpuProvider { get; }

    public string Name => CpuProvider is null ? GpuProvider.Name : GpuProvider.Name + " + " + CpuProvider.Name;

    /// <summary>
    /// The GPU descriptor, with the CPU limits read from the CPU half; the device id names both
    /// devices so a journal is replayed only on the same pair.
    /// </summary>
    public GameBoostTuningProviderDescriptor Descriptor
    {
        get
        {
            var gpu = (GpuProvider as IGameBoostTuningDiscoveryProvider)?.Descriptor;
            var cpu = (CpuProvider as IGameBoostTuningDiscoveryProvider)?.Descriptor;
            var gpuReads = gpu?.ReadCapabilities ?? new GameBoostTuningReadCapabilities(
                GameBoostReadCapability.Unknown("MHz"),
                GameBoostReadCapability.Unknown("MHz"),
                GameBoostReadCapability.Unknown("V"),
                GameBoostReadCapability.Unknown("%"),
                GameBoostReadCapability.Unknown("%"));
            var reads = cpu is null ? gpuReads : gpuReads with
            {
                CpuPackagePowerTracking = cpu.ReadCapabilities.CpuPackagePowerTracking,
                CpuThermalDesignCurrent = cpu.ReadCapabilities.CpuThermalDesignCurrent,
                CpuElectricalDesignCurrent = cpu.ReadCapabilities.CpuElectricalDesignCurrent
            };
            var initialized = gpu?.IsInitialized == true && (CpuProvider is null || cpu?.IsInitialized == true);
            return new GameBoostTuningProviderDescriptor(
                cpu is null ? gpu?.Vendor ?? "GPU" : $"{gpu?.Vendor} + {cpu.Vendor}",
                cpu is null ? gpu?.DeviceId : $"{gpu?.DeviceId}+{cpu.DeviceId}",
                cpu is null ? gpu?.DeviceName : $"{gpu?.DeviceName} + {cpu.DeviceName}",
                initialized,
                reads);
        }
    }

    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        var (gpuTuning, cpuTuning) = Split(tuning);
        if (cpuTuning is not null && CpuProvider is null)
            return new(false, "Tuning CPU demande sans provider CPU.");

        foreach (var (provider, part) in Halves(gpuTuning, cpuTuning))
        {
            var support = provider.CheckSupport(part);
            if (!support.IsSupported)
                return support;
        }

        return new(true, "Tuning GPU+CPU pris en charge par les deux providers.");
    }

    public GameBoostTuningCaptureResult CaptureCurrentState()
    {
        var gpu = GpuProvider.CaptureCurrentState();
        if (!gpu.Success || gpu.Snapshot is null)
            return gpu with { Success = false, Snapshot = null };

        GameBoostTuningSnapshot? cpuSnapshot = null;
        if (CpuProvider is not null)
        {
            var cpu = CpuProvider.CaptureCurrentState();
            if (!cpu.Success || cpu.Snapshot is null)
                return cpu with { Success = false, Snapshot = null };
            cpuSnapshot = cpu.Snapshot;
        }

        return new(true, new CombinedGpuCpuTuningSnapshot(gpu.Snapshot, cpuSnapshot), "Etat GPU+CPU capture.");
    }

    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        var (gpuTuning, cpuTuning) = Split(tuning);
        if (cpuTuning is not null && CpuProvider is null)
            return new(GameBoostTuningApplyStatus.Failed, "Tuning CPU demande sans provider CPU.");

        foreach (var (provider, part) in Halves(gpuTuning, cpuTuning))
        {
            var applied = provider.Apply(part);
            if (applied.Status != GameBoostTuningApplyStatus.Applied)
                return applied;
        }

        return new(GameBoostTuningApplyStatus.Applied, "Tuning GPU+CPU applique.");
    }

    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)
    {
        if (snapshot is not CombinedGpuCpuTuningSnapshot combined)
            return new(false, "Snapshot incompatible avec le provider combine GPU+CPU.");

        // Both halves are attempted even when the first fails, so as much as possible goes back.
        var gpu = combined.Gpu is null ? null : GpuProvider.Restore(combined.Gpu);
        var cpu = combined.Cpu is null
            ? null
            : CpuProvider?.Restore(combined.Cpu) ?? new GameBoostTuningRestoreResult(false, "Provider CPU absent pour la restauration.");
        var failed = gpu is { Success: false } ? gpu : cpu is { Success: false } ? cpu : null;
        return failed ?? new GameBoostTuningRestoreResult(true, "Etat GPU+CPU restaure.");
    }

    public void Dispose()
    {
        (GpuProvider as IDisposable)?.Dispose();
        (CpuProvider as IDisposable)?.Dispose();
    }

    /// <summary>
    /// The CPU part is null when the tuning sets no CPU value; the GPU part keeps the rest.
    /// </summary>
    private static (SentinelValidatedTuning? Gpu, SentinelValidatedTuning? Cpu) Split(SentinelValidatedTuning tuning)
    {
        // Sections are left null where a half has no value, as the candidate builder does.
        var gpu = tuning with { Cpu = null };
        var cpu = new SentinelValidatedTuning(tuning.Cpu);
        return (
            PerformanceLab.PerformanceLabCandidateBuilder.HasExplicitValue(gpu) ? gpu : null,
            PerformanceLab.PerformanceLabCandidateBuilder.HasExplicitValue(cpu) ? cpu : null);
    }

    private IEnumerable<(IGameBoostTuningProvider Provider, SentinelValidatedTuning Tuning)> Halves(
        SentinelValidatedTuning? gpu,
        SentinelValidatedTuning? cpu)
    {
        if (gpu is not null)
            yield return (GpuProvider, gpu);
        if (cpu is not null && CpuProvider is not null)
            yield return (CpuProvider, cpu);
    }
}
