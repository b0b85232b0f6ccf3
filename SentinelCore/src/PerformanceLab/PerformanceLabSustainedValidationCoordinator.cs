/*
 * Polls one Performance Lab session after a changed-value Apply and decides whether sustained
 * validation should keep waiting or be handed to the validation service to finish. Each poll
 * reloads the store, checks that the session is still an active Testing session, and collects
 * telemetry and stability evidence over the window from AppliedAtUtc to now. Three early Running
 * answers come first: grace for the first sample, tolerance of missing stability proof, and
 * evidence that is not yet sufficient. Otherwise the GPU load generator is stopped or paused, and
 * CompleteExplicitCandidateValidation is called; the stage it returns is mapped to a progress
 * status.
 */
using Sentinel.Core.PerformanceLab.LoadGenerator;

namespace Sentinel.Core.PerformanceLab;

/// <summary>Coordonne l'attente de la validation soutenue sans aucune autre écriture matérielle hors API Apply/Restore.</summary>
public sealed class PerformanceLabSustainedValidationCoordinator
{
    private readonly PerformanceLabValidationService _lab;
    private readonly IPerformanceLabTelemetrySource _telemetry;
    private readonly IPerformanceLabStabilitySource _stability;
    private readonly PerformanceLabSustainedValidationPolicy _policy;
    /// <summary>
    /// Injected clock used for every "now"; all timestamps are converted to UTC before they are
    /// compared.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Optional; every use goes through ?. so a null generator makes Stop and Pause no-ops.
    /// </summary>
    private readonly IGpuLoadGenerator? _gpuLoadGenerator;

    /// <param name="gpuLoadGenerator">
    /// Générateur partagé de charge GPU synthétique. Il ne possède pas le cycle de vie du
    /// système qui le transmet : chaque appel délègue l'arrêt au générateur, sans le disposer.
    /// <see langword="null"/> désactive la génération dynamique.
    /// </param>
    public PerformanceLabSustainedValidationCoordinator(
        PerformanceLabValidationService lab,
        IPerformanceLabTelemetrySource telemetry,
        IPerformanceLabStabilitySource stability,
        PerformanceLabSustainedValidationPolicy policy,
        Func<DateTime>? utcNow = null,
        IGpuLoadGenerator? gpuLoadGenerator = null)
    {
        _lab = lab ?? throw new ArgumentNullException(nameof(lab));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _stability = stability ?? throw new ArgumentNullException(nameof(stability));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // Without an injected clock the system UTC clock is used.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _gpuLoadGenerator = gpuLoadGenerator;
    }

    /// <summary>
    /// Meant to be called repeatedly during the window. The coordinator keeps no state between
    /// calls, so each call re-derives its answer from the store and from freshly collected
    /// evidence.
    /// </summary>
    public PerformanceLabSustainedValidationProgress Poll(
        string sessionId,
        string? workloadExecutableName = null)
    {
        // A blank id is refused with an empty session id rather than the whitespace value given.
        if (string.IsNullOrWhiteSpace(sessionId))
            return Refused(string.Empty, "Identifiant de session V1J obligatoire.");

        // A store whose status is not Valid refuses the poll and passes the store's warning on as
        // the error text.
        var loaded = _lab.Load();
        if (loaded.Status != PerformanceLabStoreStatus.Valid)
            return Refused(sessionId, "Magasin Performance Lab indisponible.", loaded.Warning);

        // Ids match ordinally, ignoring case; if several sessions match, only the first is used.
        var session = loaded.Sessions.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase));
        // The pattern needs stage Testing, a candidate that is not the no-op baseline, a recorded
        // hardware write and an Apply time. A null session fails it as well, and a session whose
        // restore is already confirmed is refused too.
        if (session is not
            {
                Stage: PerformanceLabValidationStage.Testing,
                Candidate.IsNoOpBaseline: false,
                HardwareWriteOccurred: true,
                AppliedAtUtc: not null
            } || session.RestoreConfirmed)
        {
            return Refused(sessionId, "Session Testing changed-value active attendue.");
        }

        // The null-forgiving operator holds because the pattern above required AppliedAtUtc to be
        // non-null.
        var started = session.AppliedAtUtc!.Value.ToUniversalTime();
        var observed = _utcNow().ToUniversalTime();
        // Equal or earlier times are refused, so elapsed is strictly positive from here on, even
        // if the injected clock lags the stored Apply time.
        if (observed <= started)
            return Refused(sessionId, "La fenêtre V1J ne possède encore aucune durée positive.");

        // Telemetry and stability are collected over the same window; only the stability source
        // receives the workload executable name.
        var telemetry = _telemetry.Collect(started, observed);
        var stability = _stability.Collect(started, observed, workloadExecutableName);
        // Worked floor: with MinimumObservationDuration 10 min and CriticalCollectionInterval 30
        // s, the floor computed below is 10 min + 2 × 30 s = 11 min.
        var elapsed = observed - started;

        // Plancher : durée minimale d'observation + deux intervalles de collecte critique.
        var minimumObservationReached = elapsed >=
                _policy.MinimumObservationDuration + _policy.CriticalCollectionInterval * 2d;

        // Grace for the first runtime sample after Apply. It holds only while the floor is not
        // reached and nothing has failed; once the floor passes, NoSamplesYet falls through and is
        // judged as a reason to restore now.
        if (telemetry.Outcome == PerformanceLabTelemetryOutcome.NoSamplesYet &&
            !minimumObservationReached && telemetry.CriticalAlertCount == 0 &&
            !stability.FailureObserved)
        {
            // The two false flags report that no restore was attempted and none was confirmed.
            return new PerformanceLabSustainedValidationProgress(
                PerformanceLabSustainedValidationStatus.Running,
                session.Id,
                started,
                observed,
                elapsed,
                _policy.MinimumObservationDuration,
                telemetry.Observations.Count,
                _policy.Guardrails.MinimumSampleCount,
                telemetry.CriticalAlertCount,
                stability.FailureObserved,
                false,
                false,
                "Validation changed-value en cours ; en attente du premier échantillon runtime post-Apply (amorçage sous la cadence effective mesurée).")
            {
                TelemetrySuccess = telemetry.Success,
                StabilityEvidenceAvailable = stability.EvidenceAvailable
            };
        }

        // A missing Windows stability proof is tolerated only inside the minimum observation
        // duration, and only while telemetry succeeds with no alert. After that, the missing
        // evidence counts as a reason to restore now.
        if (!stability.EvidenceAvailable && !stability.FailureObserved &&
            elapsed < _policy.MinimumObservationDuration &&
            telemetry.Success && telemetry.CriticalAlertCount == 0)
        {
            // This tolerance ends at MinimumObservationDuration, not at the larger floor. With 10
            // min and 30 s, missing stability evidence at 10 min 30 s already sets mustRestoreNow
            // below.
            return new PerformanceLabSustainedValidationProgress(
                PerformanceLabSustainedValidationStatus.Running,
                session.Id,
                started,
                observed,
                elapsed,
                _policy.MinimumObservationDuration,
                telemetry.Observations.Count,
                _policy.Guardrails.MinimumSampleCount,
                telemetry.CriticalAlertCount,
                stability.FailureObserved,
                false,
                false,
                "Validation changed-value en cours ; preuve de stabilité Windows pas encore disponible pour cette fenêtre (tolérée tant que la durée du palier n'est pas écoulée).")
            {
                TelemetrySuccess = telemetry.Success,
                StabilityEvidenceAvailable = stability.EvidenceAvailable
            };
        }

        // Any missing telemetry or stability evidence, a critical alert or an observed failure
        // means restoring now: load is stopped and the service is asked to decide now,
        // without waiting for the window or sample floor.
        var mustRestoreNow = !telemetry.Success ||
            !stability.EvidenceAvailable ||
            telemetry.CriticalAlertCount > 0 ||
            stability.FailureObserved;
        // Sufficiency is judged by the guardrails over the collected observations, independently
        // of the elapsed floor.
        var evidenceReady = PerformanceLabEvidenceReadiness.IsSufficient(
            telemetry.Observations,
            _policy.Guardrails);
        // GPU load evidence is evaluated only for candidates that require it. Otherwise it stays
        // null, and the "Passed == false" test below is then false, so it never holds the wait.
        var gpuLoadEvidence = PerformanceLabGpuLoadEvidence.Required(session.Candidate)
            ? PerformanceLabGpuLoadEvidence.Evaluate(telemetry.Observations, _policy.Guardrails, observed, started)
            : null;
        // Keeps waiting only while nothing forces a restore and the floor is not reached. Once the
        // floor passes, the service is called even if evidence is still short.
        if (!mustRestoreNow && !minimumObservationReached &&
            (!evidenceReady || gpuLoadEvidence?.Passed == false))
        {
            return new PerformanceLabSustainedValidationProgress(
                PerformanceLabSustainedValidationStatus.Running,
                session.Id,
                started,
                observed,
                elapsed,
                _policy.MinimumObservationDuration,
                telemetry.Observations.Count,
                _policy.Guardrails.MinimumSampleCount,
                telemetry.CriticalAlertCount,
                stability.FailureObserved,
                false,
                false,
                "Validation changed-value en cours ; preuves runtime pas encore suffisantes (échantillons et/ou couverture temporelle réelle).")
            {
                GpuLoad = gpuLoadEvidence,
                TelemetrySuccess = telemetry.Success,
                StabilityEvidenceAvailable = stability.EvidenceAvailable
            };
        }

        // arrêt (échec anticipé) ou pause des stress dynamiques avant le Restore
        if (mustRestoreNow)
            _gpuLoadGenerator?.Stop();
        else
            _gpuLoadGenerator?.Pause();

        // Before this call the generator was stopped if a restore is forced, or only paused
        // otherwise. The sources themselves are passed so the service collects its own evidence.
        // The last argument is false only when evidence became ready before the floor, which lets
        // the service decline to finish yet.
        var decision = _lab.CompleteExplicitCandidateValidation(
            session.Id,
            _telemetry,
            _stability,
            _policy.Guardrails,
            workloadExecutableName,
            mustRestoreNow || minimumObservationReached);
        // A decision without a session is refused, but it still reports the window timing and the
        // counts collected in this poll.
        if (decision.Session is null)
            return Refused(session.Id, decision.Reason, decision.Error, started, observed, elapsed, telemetry, stability);

        // A successful decision that leaves the session in Testing means the service did not
        // conclude yet, so the poll stays Running with no final evidence.
        if (decision.Success && decision.Session.Stage == PerformanceLabValidationStage.Testing)
        {
            return new PerformanceLabSustainedValidationProgress(
                PerformanceLabSustainedValidationStatus.Running,
                session.Id,
                started,
                observed,
                elapsed,
                _policy.MinimumObservationDuration,
                telemetry.Observations.Count,
                _policy.Guardrails.MinimumSampleCount,
                telemetry.CriticalAlertCount,
                stability.FailureObserved,
                false,
                false,
                decision.Reason)
            {
                GpuLoad = gpuLoadEvidence,
                FinalEvidenceAvailable = false,
                TelemetrySuccess = telemetry.Success,
                StabilityEvidenceAvailable = stability.EvidenceAvailable
            };
        }

        // Any stage other than the three listed, Testing included once the success check above
        // fails, is reported as Refused.
        var status = decision.Session.Stage switch
        {
            PerformanceLabValidationStage.CandidateVerified => PerformanceLabSustainedValidationStatus.CandidateVerified,
            PerformanceLabValidationStage.RecoveryRequired => PerformanceLabSustainedValidationStatus.RecoveryRequired,
            PerformanceLabValidationStage.Failed => PerformanceLabSustainedValidationStatus.Failed,
            _ => PerformanceLabSustainedValidationStatus.Refused
        };

        // The sample count prefers the service's unique count over the raw observation count. The
        // restore-attempted flag is also set for RecoveryRequired, even when the restore is not
        // confirmed.
        return new PerformanceLabSustainedValidationProgress(
            status,
            decision.Session.Id,
            started,
            observed,
            elapsed,
            _policy.MinimumObservationDuration,
            decision.Session.Evidence?.UniqueSampleCount ?? telemetry.Observations.Count,
            _policy.Guardrails.MinimumSampleCount,
            telemetry.CriticalAlertCount,
            stability.FailureObserved,
            decision.Session.RestoreConfirmed ||
                decision.Session.Stage == PerformanceLabValidationStage.RecoveryRequired,
            decision.Session.RestoreConfirmed,
            decision.Reason,
            decision.Error)
        {
            GpuLoad = decision.Session.Evidence?.GpuLoad ?? gpuLoadEvidence,
            FinalEvidenceAvailable = decision.Session.Evidence is not null,
            TelemetrySuccess = telemetry.Success,
            StabilityEvidenceAvailable = stability.EvidenceAvailable
        };
    }

    /// <summary>
    /// Fills any absent window data with DateTime.MinValue, the current UTC time and a zero
    /// duration. Counts are zero and the failure flag is false when no evidence was collected.
    /// </summary>
    private PerformanceLabSustainedValidationProgress Refused(
        string sessionId,
        string reason,
        string? error = null,
        DateTime? appliedAtUtc = null,
        DateTime? observedAtUtc = null,
        TimeSpan? elapsed = null,
        PerformanceLabRuntimeTelemetryResult? telemetry = null,
        PerformanceLabStabilityEvidenceSummary? stability = null)
        => new(
            PerformanceLabSustainedValidationStatus.Refused,
            sessionId,
            appliedAtUtc ?? DateTime.MinValue,
            observedAtUtc ?? _utcNow().ToUniversalTime(),
            elapsed ?? TimeSpan.Zero,
            _policy.MinimumObservationDuration,
            telemetry?.Observations.Count ?? 0,
            _policy.Guardrails.MinimumSampleCount,
            telemetry?.CriticalAlertCount ?? 0,
            stability?.FailureObserved ?? false,
            false,
            false,
            reason,
            error);
}
