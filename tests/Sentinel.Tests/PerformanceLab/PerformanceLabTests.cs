using Sentinel.Core.PerformanceLab;

namespace Sentinel.Tests.PerformanceLab;

public sealed class PerformanceLabTests
{
    [Fact]
    public void Validation_runs_baseline_to_candidate_and_restart_recovery_keeps_verified_sessions_only()
    {
        using var bench = new LabBench();
        var baseline = bench.VerifiedBaseline();
        Assert.Equal(PerformanceLabValidationStage.BaselineVerified, baseline.Stage);
        Assert.True(baseline.Evidence!.Passed);
        Assert.Empty(bench.Gpu.Writes);

        var prepared = bench.Lab.PrepareGameBoostValidation().Session!;
        Assert.Equal(PerformanceLabValidationStage.Prepared, prepared.Stage);
        var plan = bench.Lab.PlanInitialCandidates(baseline.Id);
        var power = plan.Candidates.Single();
        Assert.Equal((PerformanceLabCandidateControl.PowerLimit, 105), (power.Control, power.TargetValue));
        var candidate = bench.Lab.PrepareExplicitCandidate(baseline.Id, power.Tuning, "test").Session!;
        var testing = bench.Lab.StartExplicitCandidateValidation(candidate.Id);
        Assert.True(testing.Success, testing.Reason + testing.Error);
        Assert.Equal(PerformanceLabValidationStage.Testing, testing.Session!.Stage);
        Assert.Equal(105, bench.Gpu.PowerLimitPercent);

        // The service dies here: the next start finds the live candidate and the prepared session open.
        var recovered = bench.NewLab().RecoverInterruptedSessions();
        Assert.Equal(PerformanceLabStoreStatus.Valid, recovered.Status);
        var stages = recovered.Sessions.ToDictionary(s => s.Id, s => s.Stage);
        Assert.Equal(PerformanceLabValidationStage.BaselineVerified, stages[baseline.Id]);
        Assert.Equal(PerformanceLabValidationStage.RecoveryRequired, stages[candidate.Id]);
        Assert.Equal(PerformanceLabValidationStage.Aborted, stages[prepared.Id]);
        Assert.Equal(recovered.Sessions.Select(s => s.Stage), new PerformanceLabStore(bench.StorePath).Load().Sessions.Select(s => s.Stage));
    }

    [Fact]
    public void A_windows_instability_event_fails_the_baseline_and_an_unreadable_log_aborts_it()
    {
        using var failing = new LabBench();
        var started = failing.Orchestrator.StartBaseline(TimeSpan.FromSeconds(10));
        failing.Events.Events.Add(new(failing.Now.AddSeconds(5), "System", "Display", 4101, "Warning", "Le pilote d'affichage a cesse de repondre."));
        failing.Now += TimeSpan.FromSeconds(11);
        Assert.Equal(PerformanceLabOrchestrationStatus.Failed, failing.Orchestrator.PollBaseline(started.SessionId).Status);
        var session = failing.Lab.Load().Sessions.Single();
        Assert.Equal(PerformanceLabValidationStage.Failed, session.Stage);
        Assert.Equal(PerformanceLabStabilitySignalKind.DisplayDriverRecovery, session.StabilityEvidence!.Signals.Single().Kind);

        using var unreadable = new LabBench();
        started = unreadable.Orchestrator.StartBaseline(TimeSpan.FromSeconds(10));
        unreadable.Events.Fail = true;
        unreadable.Now += TimeSpan.FromSeconds(11);
        Assert.False(unreadable.Orchestrator.PollBaseline(started.SessionId).Success);
        Assert.Equal(PerformanceLabValidationStage.Aborted, unreadable.Lab.Load().Sessions.Single().Stage);
    }
}
