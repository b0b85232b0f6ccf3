using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab;
using Sentinel.Tests.GameMode;

namespace Sentinel.Tests.PerformanceLab;

/// <summary>Windows events in memory; Fail makes the next reads throw.</summary>
internal sealed class WindowsEvents : IPerformanceLabWindowsEventReader
{
    public readonly List<PerformanceLabWindowsEvent> Events = [];
    public bool Fail;

    public IReadOnlyList<PerformanceLabWindowsEvent> Read(DateTime sinceUtc, DateTime untilUtc)
        => Fail ? throw new PlatformNotSupportedException("WMI") : Events.Where(e => e.TimestampUtc >= sinceUtc && e.TimestampUtc <= untilUtc).ToArray();
}

/// <summary>
/// A GPU in memory whose power limit (percent) the provider reports with its bounds (50-120) and a
/// 5 % step, applies and restores; it is also the recovery codec of its own snapshots.
/// </summary>
internal sealed class SimulatedGpu : IGameBoostTuningProvider, IGameBoostTuningDiscoveryProvider, IGameBoostTuningRecoveryCodec
{
    public sealed record Snapshot(double PowerLimitPercent) : GameBoostTuningSnapshot;

    public double PowerLimitPercent = 100;
    public readonly List<double> Writes = [];

    public string Name => "Test GPU";
    public string CodecId => "test-gpu";

    public GameBoostTuningProviderDescriptor Descriptor => new("NVIDIA", "GPU-1", "Test GPU", true, new(
        GameBoostReadCapability.Unknown("MHz"), GameBoostReadCapability.Unknown("MHz"), GameBoostReadCapability.Unknown("V"),
        new(GameBoostReadCapabilityStatus.Readable, PowerLimitPercent, "%", "test:power",
            new GameBoostControlState("Software", PowerLimitPercent, 50, 120) { SoftwareQuantum = 5 }),
        GameBoostReadCapability.Unknown("%")));

    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)
        => new(tuning.Power?.PowerLimitPercent is >= 50 and <= 120, "test");

    public GameBoostTuningCaptureResult CaptureCurrentState() => new(true, new Snapshot(PowerLimitPercent), "test");

    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)
    {
        Writes.Add(PowerLimitPercent = tuning.Power!.PowerLimitPercent!.Value);
        return new(GameBoostTuningApplyStatus.Applied, "test");
    }

    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)
    {
        Writes.Add(PowerLimitPercent = ((Snapshot)snapshot).PowerLimitPercent);
        return new(true, "test");
    }

    public bool CanEncode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot) => snapshot is Snapshot;
    public GameBoostRecoverySnapshotEncodeResult Encode(IGameBoostTuningProvider provider, GameBoostTuningSnapshot snapshot) => new(true, CodecId, JsonSerializer.Serialize((Snapshot)snapshot), "test");
    public GameBoostRecoverySnapshotDecodeResult Decode(IGameBoostTuningProvider provider, string? snapshotJson) => new(true, JsonSerializer.Deserialize<Snapshot>(snapshotJson!), "test");
}

/// <summary>
/// A GameBoost profile awaiting validation in a temporary folder, the simulated GPU behind the session
/// engine, the lab over a store in the same folder, a clock moved by hand, one runtime sample a second at 50 °C and
/// 97 % GPU load, a one-second cadence and the stability service over an in-memory event log.
/// </summary>
internal sealed class LabBench : IDisposable, IPerformanceLabTelemetrySource, IPerformanceLabRuntimeCadenceSource
{
    public readonly string Directory = System.IO.Directory.CreateTempSubdirectory("sentinel-lab-").FullName;
    public readonly SimulatedGpu Gpu = new();
    public readonly SentinelProfileService Profiles;
    public readonly GameBoostTuningSessionEngine Engine;
    public readonly WindowsEvents Events = new();
    public DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    public readonly PerformanceLabStabilityEvidenceService Stability;
    public readonly PerformanceLabServiceOrchestrator Orchestrator;

    public LabBench()
    {
        var profiles = new SentinelProfileStore(Path.Combine(Directory, "profiles.json"));
        Assert.True(profiles.Save([GameBoostBench.Profile]).Success);
        Profiles = new SentinelProfileService(store: profiles);
        Engine = new(Profiles, Gpu, new GameBoostTuningRecoveryJournal(Path.Combine(Directory, "recovery.json")), new GameBoostTuningRecoveryCodecRegistry([Gpu]));
        Stability = new PerformanceLabStabilityEvidenceService(Events);
        Lab = NewLab();
        var thresholds = new UpperAlertThresholds(70, 80, 90);
        Orchestrator = new PerformanceLabServiceOrchestrator(Lab, this, Stability, this,
            new AlertThresholds(thresholds, thresholds, thresholds, new LowerAlertThresholds(20, 10, 5), thresholds, thresholds),
            TimeSpan.FromSeconds(1), () => new PerformanceLabHardwareNames("Test CPU", "Test GPU"), () => Now);
    }

    public PerformanceLabValidationService Lab { get; }

    public string StorePath => Path.Combine(Directory, "lab.json");

    /// <summary>A lab service as a restarted program builds it, over the same store.</summary>
    public PerformanceLabValidationService NewLab() => new(Profiles, Gpu, new PerformanceLabStore(StorePath), () => Now, Engine);

    /// <summary>Runs the baseline window of the given length through the orchestrator and returns the verified session.</summary>
    public PerformanceLabValidationSession VerifiedBaseline(int seconds = 10)
    {
        var started = Orchestrator.StartBaseline(TimeSpan.FromSeconds(seconds));
        Assert.True(started.Success, started.Reason);
        Now += TimeSpan.FromSeconds(seconds + 1);
        var verified = Orchestrator.PollBaseline(started.SessionId);
        Assert.True(verified.Success, verified.Reason + verified.Error);
        return Lab.Load().Sessions.Single(s => s.Id == started.SessionId);
    }

    public PerformanceLabRuntimeTelemetryResult Collect(DateTime sinceUtc, DateTime untilUtc)
    {
        var samples = Enumerable.Range(0, (int)(untilUtc - sinceUtc).TotalSeconds + 1)
            .Select(i => new PerformanceLabThermalObservation(sinceUtc.AddSeconds(i), 50, 50, false, false, 97)).ToArray();
        return new(true, sinceUtc, untilUtc, MonitoringWindow.OneMinute, samples, 0, 0, false, "test", Outcome: PerformanceLabTelemetryOutcome.Success);
    }

    public PerformanceLabRuntimeCadenceResult MeasureEffectiveInterval(TimeSpan configuredInterval)
        => new(true, configuredInterval, configuredInterval, "test");

    public void Dispose() => System.IO.Directory.Delete(Directory, true);
}
