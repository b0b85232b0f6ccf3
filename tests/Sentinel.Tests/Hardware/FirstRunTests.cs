using Sentinel.Core;
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Tests.Hardware;

/// <summary>Tests that redirect SentinelDiagnosticFiles, which is process-wide, run one at a time.</summary>
[CollectionDefinition("SentinelDiagnosticFiles", DisableParallelization = true)]
public sealed class SentinelDiagnosticFilesCollection;

[Collection("SentinelDiagnosticFiles")]
public sealed class FirstRunTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-firstrun-").FullName;
    private readonly TestMachine _machine = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private SentinelFirstRunCoordinator Coordinator() => new(
        new HardwareCapabilityScanner(_machine, _machine, _machine),
        new HardwareIdentityService(new HardwareIdentityStore(Path.Combine(_dir, "Hardware", "hardware-profile.json")), _machine),
        new SentinelProfileService(store: new SentinelProfileStore(Path.Combine(_dir, "Profiles", "performance-profiles.json"))));

    [Fact]
    public async Task First_run_scans_saves_the_baseline_and_one_profile_of_each_type_then_is_not_needed_again()
    {
        await using var runtime = new FirstRunRuntimeService(Coordinator());
        FirstRunEvaluationResult before = await runtime.EvaluateAsync();
        Assert.True(before.RequiresFirstRunUi && before.RequiresFullScan);

        Assert.Equal(FirstRunStartDisposition.Started, runtime.Start().Disposition);
        FirstRunRuntimeSnapshot status = runtime.GetStatus();
        for (int i = 0; status.IsWorkflowActive && i < 500; i++, status = runtime.GetStatus()) await Task.Delay(20);

        Assert.Contains(status.RuntimeState, new[] { FirstRunRuntimeState.Completed, FirstRunRuntimeState.CompletedWithWarnings });
        Assert.Equal(HardwareCheckupState.Valid, status.HardwareIdentityState);
        Assert.Equal(Enum.GetValues<SentinelProfileType>(), status.LastResult!.Profiles.Select(profile => profile.Type).Order());
        Assert.True(File.Exists(Path.Combine(_dir, "Profiles", "performance-profiles.json")));

        FirstRunEvaluationResult after = await runtime.EvaluateAsync();
        Assert.Equal(QuickHardwareIdentityStatus.Identical, after.QuickCheckStatus);
        Assert.False(after.RequiresFirstRunUi);
    }

    [Fact]
    public async Task A_new_processor_is_detected_and_the_profiles_are_regenerated_for_it()
    {
        using SentinelFirstRunCoordinator coordinator = Coordinator();
        FirstRunResult first = await coordinator.RunAsync();
        _machine.CpuModel = "Other CPU 12-Core";

        FirstRunEvaluationResult evaluation = await coordinator.EvaluateAsync();
        Assert.Equal(QuickHardwareIdentityStatus.Changed, evaluation.QuickCheckStatus);
        Assert.Equal(HardwareCheckupState.HardwareChanged, evaluation.HardwareIdentityState);
        Assert.True(evaluation.RequiresFullScan);
        Assert.Equal(["CPU"], evaluation.HardwareChangeResult!.ChangedComponents);

        FirstRunResult second = await coordinator.RunAsync();
        Assert.Equal(HardwareCheckupState.Valid, second.HardwareIdentityState);
        SentinelPerformanceProfile oldBoost = second.GeneratedProfiles.Single(profile =>
            profile.Id == first.GeneratedProfiles.Single(p => p.Type == SentinelProfileType.GameBoost).Id);
        Assert.Equal(SentinelProfileStatus.Invalidated, oldBoost.Status);
        Assert.Contains(oldBoost.Reasons, reason => reason.Code == SentinelProfileReasonCode.CpuChanged);
        Assert.Equal(5, second.GeneratedProfiles.Count(profile => profile.Status != SentinelProfileStatus.Invalidated));
        Assert.False((await coordinator.EvaluateAsync()).RequiresFirstRunUi);
    }

    [Fact]
    public async Task Without_Windows_inventory_the_default_check_up_fails_on_the_processor_and_keeps_asking_for_a_scan()
    {
        SentinelDiagnosticFiles.RedirectForTests(Path.Combine(_dir, "Diagnostics"));
        using var coordinator = SentinelFirstRunCoordinator.CreateForDataDirectory(_dir);

        FirstRunResult result = await coordinator.RunAsync();

        Assert.Equal(FirstRunState.Failed, result.Status);
        Assert.Contains("Le processeur n'a pas pu être identifié.", result.Errors);
        Assert.Equal(HardwareCheckupState.ScanInterrupted, result.HardwareIdentityState);
        Assert.True((await coordinator.EvaluateAsync()).RequiresFullScan);
    }
}
