using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.PerformanceLab;
using static Sentinel.Tests.GameMode.GameBoostBench;

namespace Sentinel.Tests.PerformanceLab;

public sealed class PerformanceLabIpcTests
{
    private static T Status<T>(JsonElement result) where T : struct, Enum => (T)(object)result.GetProperty("Status").GetInt32();

    [Fact]
    public async Task Gpu_progression_raises_the_power_limit_step_by_step_on_verified_evidence_and_restores_on_cancel()
    {
        using var bench = new LabBench();
        var baseline = bench.VerifiedBaseline();
        var handler = new PerformanceLabGpuProgressionIpcHandler(new PerformanceLabGpuProgressionEngine(bench.Lab, bench, bench.Stability,
            new PerformanceLabGpuProgressionStore(Path.Combine(bench.Directory, "progression.json")), bench.Orchestrator.PreviewPolicy, () => bench.Now));

        JsonElement preview = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.preview",
            new { baselineSessionId = baseline.Id, control = "PowerLimit", minimumObservationSeconds = 10 }));
        Assert.True(preview.GetProperty("Success").GetBoolean(), preview.GetProperty("Reason").GetString());
        JsonElement started = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.start", new
        {
            challengeId = preview.GetProperty("ChallengeId").GetString(),
            confirmation = preview.GetProperty("ConfirmationText").GetString()
        }));
        Assert.True(started.GetProperty("Success").GetBoolean(), started.GetProperty("Reason").GetString());
        Assert.Equal(105, bench.Gpu.PowerLimitPercent);
        var id = started.GetProperty("ProgressionId").GetString();

        // Ten seconds of clean evidence verify 105; the engine restores, then tries 110 at once.
        bench.Now += TimeSpan.FromSeconds(11);
        JsonElement polled = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.poll", new { progressionId = id }));
        Assert.Equal((105, 110), (polled.GetProperty("ValidatedValue").GetDouble(), polled.GetProperty("AttemptedValue").GetDouble()));
        JsonElement cancelled = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.cancel", new { progressionId = id }));
        Assert.Equal(PerformanceLabGpuProgressionStatus.Cancelled, Status<PerformanceLabGpuProgressionStatus>(cancelled));
        Assert.Equal([105, 100, 110, 100], bench.Gpu.Writes);

        // A new progression may start after the cancelled one; once its palier fails, a third is
        // refused even though the cancelled entry comes first in the store.
        var request = new { baselineSessionId = baseline.Id, control = "PowerLimit", minimumObservationSeconds = 10 };
        preview = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.preview", request));
        started = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.start", new
        {
            challengeId = preview.GetProperty("ChallengeId").GetString(),
            confirmation = preview.GetProperty("ConfirmationText").GetString()
        }));
        Assert.True(started.GetProperty("Success").GetBoolean(), started.GetProperty("Reason").GetString());
        bench.Events.Events.Add(new(bench.Now.AddSeconds(5), "System", "Display", 4101, "Warning", "Le pilote d'affichage a cesse de repondre."));
        bench.Now += TimeSpan.FromSeconds(11);
        polled = Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.poll", new { progressionId = started.GetProperty("ProgressionId").GetString() }));
        Assert.Equal(PerformanceLabGpuProgressionStatus.StoppedOnFailure, Status<PerformanceLabGpuProgressionStatus>(polled));
        Assert.False(Payload(await Send(handler.HandleAsync, "performance-lab.gpu-progression.preview", request)).GetProperty("Success").GetBoolean());

        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "performance-lab.gpu-progression.preview",
            new { baselineSessionId = baseline.Id, control = "Turbo", minimumObservationSeconds = 10 })).Error!.Code);
    }

    [Fact]
    public async Task Auto_calibration_searches_the_power_limit_up_to_its_bound_validates_it_and_promotes_it()
    {
        using var bench = new LabBench();
        var baseline = bench.VerifiedBaseline();
        var handler = new PerformanceLabAutoCalibrationIpcHandler(new PerformanceLabAutoCalibrationEngine(bench.Lab, bench, bench.Stability,
            new PerformanceLabAutoCalibrationStore(Path.Combine(bench.Directory, "calibration.json")), bench.Orchestrator.PreviewPolicy, () => bench.Now));

        JsonElement preview = Payload(await Send(handler.HandleAsync, "performance-lab.auto-calibration.preview",
            new { baselineSessionId = baseline.Id, searchStepMinimumObservationSeconds = 10, finalValidationMinimumObservationSeconds = 20 }));
        Assert.True(preview.GetProperty("Success").GetBoolean(), preview.GetProperty("Reason").GetString());
        JsonElement result = Payload(await Send(handler.HandleAsync, "performance-lab.auto-calibration.start", new
        {
            challengeId = preview.GetProperty("ChallengeId").GetString(),
            confirmation = preview.GetProperty("ConfirmationText").GetString()
        }));
        var id = result.GetProperty("CalibrationId").GetString();
        for (var poll = 0; poll < 10 && Status<PerformanceLabAutoCalibrationStatus>(result) == PerformanceLabAutoCalibrationStatus.Running; poll++)
        {
            bench.Now += TimeSpan.FromSeconds(21);
            result = Payload(await Send(handler.HandleAsync, "performance-lab.auto-calibration.poll", new { calibrationId = id }));
        }

        // Growing steps of 1, 2 then 4 quanta (capped at the bound), each restored, then the final validation of 120.
        Assert.Equal(PerformanceLabAutoCalibrationStatus.Completed, Status<PerformanceLabAutoCalibrationStatus>(result));
        Assert.Equal([105, 100, 115, 100, 120, 100, 120, 100], bench.Gpu.Writes);
        JsonElement promoted = Payload(await Send(handler.HandleAsync, "performance-lab.auto-calibration.promote", new { calibrationId = id }));
        Assert.True(promoted.GetProperty("Success").GetBoolean(), promoted.GetProperty("Reason").GetString());
        Assert.Equal(120, bench.Profiles.GetValidatedGameBoostProfile()!.TuningDefinition.ValidatedTuning!.Power!.PowerLimitPercent);

        Assert.Equal("invalid_payload", (await Send(handler.HandleAsync, "performance-lab.auto-calibration.start", new { challengeId = "c" })).Error!.Code);
    }
}
