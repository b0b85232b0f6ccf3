using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Tests.GameMode;

public sealed class NvmlTests
{
    /// <summary>One NVIDIA GPU in memory: a power limit in mW and P0 clock offsets within NVML bounds.</summary>
    private sealed class SimulatedNvml : INvidiaNvmlPowerLimitApi, INvidiaNvmlClockOffsetWriteApi
    {
        public uint Limit = 200_000;
        public readonly Dictionary<NvidiaNvmlClockOffsetDomain, int> Offsets = new() { [NvidiaNvmlClockOffsetDomain.Graphics] = 0, [NvidiaNvmlClockOffsetDomain.Memory] = 0 };
        public int SetterCalls;

        public bool HasWritePermission => true;
        public bool HasClockOffsetWritePermission => true;
        public bool IsClockOffsetExportAvailable => true;
        public bool IsClockOffsetSetterExportAvailable => true;
        public IReadOnlyList<NvidiaNvmlDeviceIdentity> DiscoverDevices() => [new("GPU-1", "Test GPU")];
        public NvidiaNvmlPowerLimitState InitializeDevice(string uuid) => ReadPowerLimitState();
        public NvidiaNvmlPowerLimitState ReadPowerLimitState() => new("GPU-1", "Test GPU", Limit, 200_000, 100_000, 250_000);
        public void SetPowerLimit(uint limitMilliwatts) => Limit = limitMilliwatts;
        public NvidiaNvmlClockProbeIdentity InitializeClockDevice(string uuid) => new("GPU-1", "Test GPU", "12.0", "560.00");
        public NvidiaNvmlClockOffsetRawResult GetClockOffsets(NvidiaNvmlClockOffsetDomain domain, int pState, uint structureVersion)
            => pState == 0 ? new(0, Offsets[domain], -500, 1000) : new(3, 0, 0, 0);

        public int SetClockOffsets(NvidiaNvmlClockOffsetDomain domain, int pState, int offsetMhz, uint structureVersion)
        {
            SetterCalls++;
            Offsets[domain] = offsetMhz;
            return 0;
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public void The_write_probe_checks_the_preflight_writes_the_same_offset_and_confirms_the_restore()
    {
        var gpu = new SimulatedNvml { Offsets = { [NvidiaNvmlClockOffsetDomain.Graphics] = 75 } };
        var probe = new NvidiaNvmlClockOffsetWriteProbe(gpu);
        Assert.True(probe.Probe("GPU-1", NvidiaNvmlClockOffsetDomain.Graphics, 0).ReadyForControlledWrite);
        Assert.False(probe.Probe("GPU-2", NvidiaNvmlClockOffsetDomain.Graphics, 0).ReadyForControlledWrite);

        NvidiaNvmlClockOffsetWriteTestResult result = probe.ExecuteControlledWrite("GPU-1", NvidiaNvmlClockOffsetDomain.Graphics, 0, 75);
        Assert.True(result.Success, result.Reason);
        Assert.Equal((75, 2), (gpu.Offsets[NvidiaNvmlClockOffsetDomain.Graphics], gpu.SetterCalls));
        Assert.False(probe.ExecuteControlledWrite("GPU-1", NvidiaNvmlClockOffsetDomain.Graphics, 0, 2000).Attempted);

        NvidiaNvmlClockOffsetReport report = new NvidiaNvmlClockOffsetProbe(gpu).Probe("GPU-1");
        Assert.Equal(NvidiaNvmlClockOffsetStatus.Supported, report.Graphics.Status);
        Assert.Equal([0], report.Graphics.PStates.Where(state => state.Status == NvidiaNvmlClockOffsetStatus.Supported).Select(state => state.PState));
    }

    [Fact]
    public void The_nvml_provider_applies_power_and_offsets_within_the_ceilings_and_a_restarted_engine_restores_them()
    {
        using var bench = new GameBoostBench(GameBoostBench.Profile with
        {
            Status = SentinelProfileStatus.Validated,
            TuningDefinition = new(SentinelTuningStatus.Validated,
                new SentinelValidatedTuning(Gpu: new GpuTuningDefinition(150, 800), Power: new PowerTuningDefinition(110)))
        });
        var gpu = new SimulatedNvml();
        var provider = new NvidiaNvmlCombinedTuningProvider("GPU-1", gpu, gpu);
        Assert.False(provider.CheckSupport(new SentinelValidatedTuning(Gpu: new GpuTuningDefinition(250))).IsSupported);

        Assert.True(new GameBoostTuningSessionEngine(bench.Profiles, provider, bench.Journal).BeginSession().Applied);
        Assert.Equal((220_000u, 150, 800), (gpu.Limit, gpu.Offsets[NvidiaNvmlClockOffsetDomain.Graphics], gpu.Offsets[NvidiaNvmlClockOffsetDomain.Memory]));

        GameBoostTuningRecoveryResult recovery = new GameBoostTuningSessionEngine(bench.Profiles, provider, bench.Journal).RecoverPendingState();
        Assert.Equal(GameBoostTuningRecoveryStatus.Recovered, recovery.Status);
        Assert.Equal((200_000u, 0, 0), (gpu.Limit, gpu.Offsets[NvidiaNvmlClockOffsetDomain.Graphics], gpu.Offsets[NvidiaNvmlClockOffsetDomain.Memory]));
    }
}
