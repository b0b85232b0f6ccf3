using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.Runtime;
using Sentinel.Tests.GameMode;
using static Sentinel.Tests.GameMode.GameBoostBench;

namespace Sentinel.Tests.Ipc;

public sealed class GameBoostIpcHandlerTests
{
    private static object Confirm(JsonElement preview) => new
    {
        challengeId = preview.GetProperty("ChallengeId").GetString(),
        confirmation = preview.GetProperty("ConfirmationText").GetString()
    };

    [Fact]
    public async Task Cpu_same_value_smoke_writes_the_current_limit_then_restores_the_capture_and_clears_the_journal()
    {
        using var bench = new GameBoostBench();
        var handler = new CpuSameValueWriteSmokeIpcHandler(new CpuSameValueWriteSmokeService(bench.Profiles, bench.Provider, bench.Engine));

        JsonElement preview = Payload(await Send(handler.HandleAsync, "gameboost.cpu-same-value.preview", new { control = "CpuPackagePowerTracking" }));
        Assert.True(preview.GetProperty("Success").GetBoolean(), preview.GetProperty("Reason").GetString());
        Assert.Empty(bench.Smu.Writes);
        Assert.False(Payload(await Send(handler.HandleAsync, "gameboost.cpu-same-value.execute", new { challengeId = "other", confirmation = "x" }))
            .GetProperty("Applied").GetBoolean());

        JsonElement result = Payload(await Send(handler.HandleAsync, "gameboost.cpu-same-value.execute", Confirm(preview)));
        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Reason").GetString());
        Assert.Equal([(0x53, 88000u), (0x53, 88000u), (0x54, 60000u), (0x55, 90000u)], bench.Smu.Writes.Select(w => ((int)w.Message, w.Value)));
        Assert.False(File.Exists(bench.Journal.JournalPath));

        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "gameboost.cpu-same-value.preview", new { control = "99" })).Error!.Code);
        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "gameboost.cpu-same-value.execute", new { challengeId = "c" })).Error!.Code);
        Assert.Equal("unknown_cpu_same_value_smoke_command", (await Send(handler.HandleAsync, "gameboost.cpu-same-value.other")).Error!.Code);
    }

    [Fact]
    public async Task Cpu_changed_value_smoke_raises_the_limit_one_step_and_puts_it_back()
    {
        using var bench = new GameBoostBench();
        var handler = new CpuChangedValueWriteSmokeIpcHandler(new CpuChangedValueWriteSmokeService(bench.Profiles, bench.Provider, bench.Engine));

        JsonElement preview = Payload(await Send(handler.HandleAsync, "gameboost.cpu-changed-value.preview", new { control = "CpuThermalDesignCurrent" }));
        Assert.Equal(61, preview.GetProperty("TargetValue").GetDouble());
        JsonElement result = Payload(await Send(handler.HandleAsync, "gameboost.cpu-changed-value.execute", Confirm(preview)));

        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Reason").GetString());
        Assert.Equal((0x54, 61000u), ((int)bench.Smu.Writes[0].Message, bench.Smu.Writes[0].Value));
        Assert.Equal(60, bench.Smu.Limits[0x54]);
        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "gameboost.cpu-changed-value.preview")).Error!.Code);
    }

    [Fact]
    public async Task Controlled_write_plans_only_from_provider_bounds_and_refuses_an_unknown_challenge()
    {
        using var bench = new GameBoostBench();
        var handler = new ControlledGameBoostWriteIpcHandler(new ControlledGameBoostWriteTestService(bench.Profiles, bench.Provider, bench.Engine));

        // The SMU reports limits but no calibration bound, so no candidate is planned and nothing is written.
        JsonElement preview = Payload(await Send(handler.HandleAsync, "gameboost.controlled.preview", new { control = "CpuPackagePowerTracking" }));
        Assert.False(preview.GetProperty("Success").GetBoolean());
        Assert.StartsWith("Aucun controle", preview.GetProperty("Reason").GetString());
        JsonElement result = Payload(await Send(handler.HandleAsync, "gameboost.controlled.execute", new { challengeId = "c", confirmation = "x" }));
        Assert.False(result.GetProperty("Applied").GetBoolean());
        Assert.Empty(bench.Smu.Writes);

        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "gameboost.controlled.preview", new { control = 3 })).Error!.Code);
        Assert.Equal("unknown_controlled_gameboost_command", (await Send(handler.HandleAsync, "gameboost.controlled.other")).Error!.Code);
    }

    [Fact]
    public async Task Pm_table_diagnostic_reads_three_times_and_live_limits_decode_the_table_without_writing()
    {
        using var bench = new GameBoostBench();
        var handler = new CpuPmTableServiceDiagnosticIpcHandler(new CpuPmTableServiceDiagnosticService(bench.Provider));

        JsonElement live = Payload(await Send(handler.HandleAsync, "gameboost.cpu-live-limits"));
        Assert.Equal(95, live.GetProperty("Status").GetProperty("ThermalLimitCelsius").GetDouble());
        JsonElement diagnostic = Payload(await Send(handler.HandleAsync, "gameboost.cpu-pm-table-diagnostic", new { ignored = true }));
        Assert.Equal([88d, 88d, 88d], new[] { "Read1", "Read2", "Read3" }.Select(name => diagnostic.GetProperty(name).GetDouble()));
        Assert.Empty(bench.Smu.Writes);

        var unsupported = new CpuPmTableServiceDiagnosticIpcHandler(new CpuPmTableServiceDiagnosticService(UnsupportedGameBoostTuningProvider.Instance));
        Assert.False(Payload(await Send(unsupported.HandleAsync, "gameboost.cpu-live-limits")).GetProperty("Success").GetBoolean());
    }

    [Fact]
    public async Task Reconciliation_clears_a_crash_journal_only_when_the_cpu_reads_back_the_snapshot()
    {
        var validated = Profile with
        {
            Status = SentinelProfileStatus.Validated,
            TuningDefinition = new(SentinelTuningStatus.Validated, new SentinelValidatedTuning(new CpuTuningDefinition { PackagePowerTrackingWatts = 80 }))
        };
        using var bench = new GameBoostBench(validated);
        var handler = new CpuRecoveryJournalReconciliationIpcHandler(
            new CpuRecoveryJournalReconciliationService(bench.Provider, bench.Journal, bench.Profiles));
        Assert.Equal(nameof(CpuRecoveryReconciliationStatus.NoJournal), Status(await Send(handler.HandleAsync, "gameboost.cpu-recovery-reconcile")));

        // The session applies 80 W and the process dies before restoring: the journal stays on disk.
        Assert.True(bench.Engine.BeginSession().Applied);
        Assert.Equal(nameof(CpuRecoveryReconciliationStatus.Mismatch), Status(await Send(handler.HandleAsync, "gameboost.cpu-recovery-reconcile")));
        Assert.True(File.Exists(bench.Journal.JournalPath));

        bench.Smu.Limits[0x53] = 88;
        Assert.Equal(nameof(CpuRecoveryReconciliationStatus.Reconciled), Status(await Send(handler.HandleAsync, "gameboost.cpu-recovery-reconcile")));
        Assert.False(File.Exists(bench.Journal.JournalPath));
        Assert.Equal([(0x53, 80000u)], bench.Smu.Writes.Select(w => ((int)w.Message, w.Value)));

        static string Status(IpcResponse response) => Enum.GetName((CpuRecoveryReconciliationStatus)Payload(response).GetProperty("Status").GetInt32())!;
    }

    [Fact]
    public async Task Gpu_load_probe_reports_the_generator_state_even_when_monitoring_fails()
    {
        var handler = new GpuLoadGeneratorProbeIpcHandler(NullGpuLoadGenerator.Instance, new FailingRuntime());

        JsonElement started = Payload(await Send(handler.HandleAsync, "gpu-load-probe.start", new { workload = "memory" }));
        Assert.False(started.GetProperty("Success").GetBoolean());
        Assert.Equal(NullGpuLoadGenerator.Instance.StatusReason, started.GetProperty("Reason").GetString());
        Assert.False(Payload(await Send(handler.HandleAsync, "gpu-load-probe.stop")).GetProperty("IsRunning").GetBoolean());
        Assert.Equal("unknown_gpu_load_probe_command", (await Send(handler.HandleAsync, "gpu-load-probe.pause")).Error!.Code);
    }

    internal sealed class FailingRuntime : ISentinelRuntimeController
    {
        public SentinelRuntimeSnapshot Collect(DateTime? nowUtc = null, bool forceNonCriticalRefresh = false) => throw new InvalidOperationException();
        public SentinelRuntimeSnapshot GetLastSnapshot() => throw new InvalidOperationException();
        public IReadOnlyList<MonitoringSample> GetMonitoringSamples(MonitoringWindow window) => throw new InvalidOperationException();
        public GameModePolicy GetGameModePolicy() => throw new InvalidOperationException();
        public GameModePolicy SetGameMode(bool enabled) => throw new InvalidOperationException();
        public bool AcknowledgeAlert(string alertId) => throw new InvalidOperationException();
        public IReadOnlyList<Sentinel.Core.Alerts.SentinelAlert> GetAlertHistory(DateTime sinceUtc, int limit) => throw new InvalidOperationException();
    }
}
