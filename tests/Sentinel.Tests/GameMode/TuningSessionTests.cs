using Sentinel.Core.Alerts;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Tests.GameMode;

public sealed class TuningSessionTests
{
    private static readonly SentinelPerformanceProfile Validated = GameBoostBench.Profile with
    {
        Status = SentinelProfileStatus.Validated,
        TuningDefinition = new(SentinelTuningStatus.Validated, new SentinelValidatedTuning(new CpuTuningDefinition { ElectricalDesignCurrentAmps = 100 }))
    };

    [Fact]
    public void A_session_applies_the_validated_tuning_and_a_new_engine_restores_the_capture_left_by_a_crash()
    {
        using var bench = new GameBoostBench(Validated);
        Assert.True(bench.Engine.BeginSession().IsHardwareCurrentlyModified);
        Assert.Equal(100, bench.Smu.Limits[0x55]);

        var restarted = new GameBoostTuningSessionEngine(bench.Profiles, new PawnIoAmdCpuTuningProvider(bench.Smu), bench.Journal);
        GameBoostTuningRecoveryResult recovery = restarted.RecoverPendingState();
        Assert.Equal((GameBoostTuningRecoveryStatus.Recovered, true), (recovery.Status, recovery.AllowsNewTuning));
        Assert.Equal(90, bench.Smu.Limits[0x55]);
        Assert.False(File.Exists(bench.Journal.JournalPath));

        Assert.True(restarted.BeginSession().Applied);
        Assert.True(restarted.EndSession().Restored);
        Assert.Equal(GameBoostTuningRecoveryStatus.NoJournal, restarted.GetRecoveryState().Status);
    }

    [Fact]
    public void A_damaged_journal_blocks_tuning_until_it_is_resolved()
    {
        using var bench = new GameBoostBench(Validated);
        File.WriteAllText(bench.Journal.JournalPath, "{");
        GameBoostTuningSessionState state = bench.Engine.BeginSession();
        Assert.False(state.Applied);
        Assert.Equal(GameBoostTuningRecoveryStatus.Blocked, bench.Engine.GetRecoveryState().Status);
        Assert.Empty(bench.Smu.Writes);
    }

    [Fact]
    public void Discovery_keeps_the_provider_whose_identity_and_capture_are_confirmed_and_falls_back_safely()
    {
        var smu = new SimulatedSmu();
        GameBoostTuningProviderSelection chosen = GameBoostTuningProviderDiscovery.Select(
            [new Factory("AMD-0", () => throw new InvalidOperationException("absent")), new Factory("AMD-SMU-Matisse", () => new PawnIoAmdCpuTuningProvider(smu))]);
        Assert.IsType<PawnIoAmdCpuTuningProvider>(chosen.Provider);
        Assert.IsType<AmdCpuTuningSnapshot>(chosen.InitialCapture!.Snapshot);
        Assert.Single(chosen.Errors);

        GameBoostTuningProviderSelection none = GameBoostTuningProviderDiscovery.Select(
            [new Factory("AMD-SMU-Renoir", () => new PawnIoAmdCpuTuningProvider(smu)), new PawnIoAmdCpuTuningProviderFactory()]);
        Assert.False(none.IsHardwareProvider);
        Assert.Contains(none.Errors, error => error.Contains("RyzenSMU/PawnIO indisponible"));
    }

    private sealed class Factory(string deviceId, Func<IGameBoostTuningProvider> create) : IGameBoostTuningProviderFactory
    {
        public string Name => "test";
        public IReadOnlyList<GameBoostTuningProviderCandidate> DiscoverCandidates() => [new(deviceId, 1, create)];
    }

    [Fact]
    public void Game_mode_slows_collection_and_raises_the_notification_threshold_only_while_enabled()
    {
        var manager = new GameModeManager(new GameModeOptions(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), AlertSeverity.Critical));
        var changes = new List<bool>();
        manager.PolicyChanged += (_, args) => changes.Add(args.Policy.IsEnabled);
        var last = new DateTime(2025, 1, 1, 20, 0, 0, DateTimeKind.Utc);

        Assert.True(manager.ShouldSendNotification(AlertSeverity.Information));
        manager.SetEnabled(true);
        manager.SetEnabled(true);
        Assert.False(manager.ShouldSendNotification(AlertSeverity.Important));
        Assert.False(manager.ShouldCollectNonCritical(last, last.AddSeconds(5)));
        Assert.True(manager.ShouldCollectCriticalTemperature(last, last.AddSeconds(2)));
        manager.SetEnabled(false);
        Assert.True(manager.ShouldCollectNonCritical(last, last.AddSeconds(5)));
        Assert.Equal([true, false], changes);
        Assert.Throws<ArgumentException>(() => new GameModeOptions(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), AlertSeverity.Critical));
    }
}
