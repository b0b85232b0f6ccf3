/*
 * Drives the Performance Lab validation store through three flows: a no-op baseline run, a
 * two-step candidate apply behind an exact confirmation string, and cancellation or polling of
 * either kind of session. Each flow calls the validation service in a fixed stage order and
 * re-reads the stored sessions before acting, so state left by an earlier run is resumed or
 * rejected rather than assumed. A thermal/runtime policy is derived from the measured telemetry
 * cadence and the hardware names. The policy is kept in memory for each running session and
 * decides when a poll finalises it. Every public mutation runs under one lock, which also guards
 * the single pending candidate challenge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sentinel.Core.Alerts;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Orchestration backend sans UI : status, preflight baseline One-Click et
/// transaction candidat par confirmation exacte courte.
/// </summary>
public sealed class PerformanceLabServiceOrchestrator
{
    /// <summary>
    /// Owns every stage transition; this class only sequences calls to it and reads back the stored
    /// sessions it returns.
    /// </summary>
    private readonly PerformanceLabValidationService _lab;
    private readonly IPerformanceLabTelemetrySource _telemetry;
    private readonly IPerformanceLabStabilitySource _stability;
    private readonly IPerformanceLabRuntimeCadenceSource _cadenceSource;
    /// <summary>
    /// Thresholds passed to the policy factory together with the CPU and GPU names.
    /// </summary>
    private readonly AlertThresholds _fallbackThresholds;
    /// <summary>
    /// Expected sampling period; its effective value is re-measured on every policy preview, so it
    /// is only the request given to the cadence source.
    /// </summary>
    private readonly TimeSpan _criticalCollectionInterval;
    private readonly Func<PerformanceLabHardwareNames> _hardwareNames;
    /// <summary>
    /// Clock used for poll windows and cancellation elapsed time; it defaults to DateTime.UtcNow
    /// when none is supplied.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Serialises all mutating flows so that a preview, execute, poll or cancel never sees a
    /// half-updated policy map or challenge.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Live policies keyed by session id, ignoring case to match how sessions are looked up in the
    /// store. The map exists only in memory, so after a restart a poll finds no entry and falls
    /// back to the stored state.
    /// </summary>
    private readonly Dictionary<string, PerformanceLabSustainedValidationPolicy> _activePolicies =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one challenge; a new preview replaces it and a successful confirmation
    /// consumes it.
    /// </summary>
    private PendingCandidateChallenge? _pendingCandidate;

    /// <summary>
    /// Every dependency is required except the clock; the collection interval must be strictly
    /// positive, so zero or a negative span throws.
    /// </summary>
    public PerformanceLabServiceOrchestrator(
        PerformanceLabValidationService lab,
        IPerformanceLabTelemetrySource telemetry,
        IPerformanceLabStabilitySource stability,
        IPerformanceLabRuntimeCadenceSource cadenceSource,
        AlertThresholds fallbackThresholds,
        TimeSpan criticalCollectionInterval,
        Func<PerformanceLabHardwareNames> hardwareNames,
        Func<DateTime>? utcNow = null)
    {
        _lab = lab ?? throw new ArgumentNullException(nameof(lab));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _stability = stability ?? throw new ArgumentNullException(nameof(stability));
        _cadenceSource = cadenceSource ?? throw new ArgumentNullException(nameof(cadenceSource));
        _fallbackThresholds = fallbackThresholds ?? throw new ArgumentNullException(nameof(fallbackThresholds));
        _hardwareNames = hardwareNames ?? throw new ArgumentNullException(nameof(hardwareNames));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        if (criticalCollectionInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(criticalCollectionInterval));
        _criticalCollectionInterval = criticalCollectionInterval;
    }

    /// <summary>
    /// Exposes the validated interval given at construction, not the measured cadence.
    /// </summary>
    public TimeSpan CriticalCollectionInterval => _criticalCollectionInterval;

    /// <summary>
    /// Reads the store directly without taking the lock, so it can run during a flow and see the
    /// state of the last completed write.
    /// </summary>
    public PerformanceLabLoadResult GetStatus() => _lab.Load();

    /// <summary>
    /// Seules les sessions candidates réellement persistées en Testing avec un write
    /// matériel confirmé, appliquées et non restaurées sont exposées.
    /// </summary>
    public IReadOnlyList<string> GetActiveCandidateSessionIds()
    {
        // Runs under the lock so the policy map cannot change while it is matched against the
        // store.
        lock (_sync)
        {
            // Returns early without touching the store when no policy is registered.
            if (_activePolicies.Count == 0) return [];
            // An unreadable or invalid store yields an empty list rather than stale ids.
            var load = _lab.Load();
            if (load.Status != PerformanceLabStoreStatus.Valid) return [];
            var sessionIds = new List<string>();
            foreach (var sessionId in _activePolicies.Keys)
            {
                // Matched ignoring case, the same way FindSession matches ids.
                var session = load.Sessions.FirstOrDefault(candidate =>
                    string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase));
                // Baseline policies also sit in the map, but a no-op candidate fails the
                // IsNoOpBaseline == false test, and so does a null candidate. Only candidate
                // sessions that wrote hardware, have an apply time and are not yet restored pass.
                if (session is not null
                    && session.Stage == PerformanceLabValidationStage.Testing
                    && session.Candidate?.IsNoOpBaseline == false
                    && session.HardwareWriteOccurred
                    && session.AppliedAtUtc.HasValue
                    && !session.RestoreConfirmed)
                {
                    sessionIds.Add(sessionId);
                }
            }
            return sessionIds;
        }
    }

    /// <summary>
    /// Takes no lock and writes no state, so it also serves as a read-only preview for callers; the
    /// locked flows call it again to get a fresh policy.
    /// </summary>
    public PerformanceLabSustainedValidationPolicyResult PreviewPolicy(TimeSpan minimumObservationDuration)
    {
        // Rejects durations longer than the thirty-day monitoring window, because the telemetry
        // store could not cover the requested observation.
        if (minimumObservationDuration > MonitoringWindow.ThirtyDays.ToTimeSpan())
            return new(false, null, "La duree demandee depasse la fenetre de telemetrie maximale Sentinel.", null);
        // The measured cadence, not the nominal interval, feeds the policy, so sample requirements
        // follow the real collection rate.
        var cadence = _cadenceSource.MeasureEffectiveInterval(_criticalCollectionInterval);
        // A failed measurement, or a success with no interval, stops here with the cadence
        // source's own reason and error.
        if (!cadence.Success || cadence.EffectiveInterval is not { } interval)
            return new(false, null, cadence.Reason, cadence.Error);
        // Hardware names are fetched on each call so the thermal profiles follow the current CPU
        // and GPU.
        var names = _hardwareNames();
        return PerformanceLabSustainedValidationPolicyFactory.Create(
            names.CpuName,
            names.GpuName,
            _fallbackThresholds,
            interval,
            minimumObservationDuration);
    }

    /// <summary>
    /// Brings a baseline session to Testing with a no-op candidate and registers its policy. Each
    /// stage step runs only when the session is at the matching stage, so a session handed back
    /// part-way (say already BaselineCaptured) continues from there. The chain runs Prepared,
    /// BaselineCaptured, CandidateReady, then Testing.
    /// </summary>
    public PerformanceLabOrchestrationResult StartBaseline(TimeSpan minimumObservationDuration)
    {
        lock (_sync)
        {
            // The policy is computed before anything is opened, so an invalid duration or cadence
            // leaves the store untouched.
            var policyResult = PreviewPolicy(minimumObservationDuration);
            if (!policyResult.Success || policyResult.Policy is null)
                return Refused(policyResult.Reason, policyResult.Error);

            var open = _lab.PrepareGameBoostValidation();
            // Si la préparation de la validation GameBoost échoue, une recalibration fraîche
            // est demandée ; en cas de double échec, la raison de la première préparation est rendue.
            var result = open.Success && open.Session is not null
                ? open
                : _lab.PrepareGameBoostRecalibration();
            // When both preparations fail, the refusal carries the first attempt's reason and
            // error, as the note above describes.
            if (!result.Success || result.Session is null)
                return Refused(open.Reason, open.Error);
            var session = result.Session;

            // Captures the baseline only for a freshly prepared session; other stages skip this
            // step.
            if (session.Stage == PerformanceLabValidationStage.Prepared)
            {
                result = _lab.CaptureBaseline(session.Id);
                if (!result.Success || result.Session is null)
                    return Refused(result.Reason, result.Error, session.Id);
                session = result.Session;
            }
            if (session.Stage == PerformanceLabValidationStage.BaselineCaptured)
            {
                result = _lab.PrepareBaselineCandidate(session.Id);
                if (!result.Success || result.Session is null)
                    return Refused(result.Reason, result.Error, session.Id);
                session = result.Session;
            }
            // Starts evidence only for a no-op candidate with no hardware write, so a real
            // candidate sitting at CandidateReady never reaches this call.
            if (session.Stage == PerformanceLabValidationStage.CandidateReady
                && session.Candidate?.IsNoOpBaseline == true
                && !session.HardwareWriteOccurred)
            {
                result = _lab.StartBaselineEvidence(session.Id);
                if (!result.Success || result.Session is null)
                    return Refused(result.Reason, result.Error, session.Id);
                session = result.Session;
            }
            // Final gate: whatever path was taken, only a Testing no-op baseline with no hardware
            // write is accepted and gets a policy.
            if (session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != true
                || session.HardwareWriteOccurred)
            {
                return Refused("La session retournee n'est pas une baseline Testing no-op.", sessionId: session.Id);
            }

            // Registering the policy is what lets PollBaseline advance this session; without it,
            // polls report only the stored state.
            _activePolicies[session.Id] = policyResult.Policy;
            // The sample count starts at zero because no window has been collected yet.
            return Running(session, policyResult.Policy, 0, "Baseline V1K active. Aucun write materiel.");
        }
    }

    /// <summary>
    /// Advances one baseline poll. The window runs from the session's last update to now; each poll
    /// either waits, aborts, or finalises and drops the policy.
    /// </summary>
    public PerformanceLabOrchestrationResult PollBaseline(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Refused("Identifiant baseline obligatoire.");
        lock (_sync)
        {
            if (!_activePolicies.TryGetValue(sessionId, out var policy))
                // Sans policy vivante appartenant à cet orchestrateur, le statut stocké peut
                // seulement projeter un état terminal/récupération, jamais fabriquer une activité.
                return FromStoredTerminalOrRefused(
                    sessionId,
                    "Aucune policy V1K active pour cette baseline. Un redemarrage annule la fenetre en cours.");
            // The store is re-read on every poll, so a session aborted or finalised elsewhere is
            // seen here.
            var session = FindSession(sessionId);
            if (session is null
                || session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != true
                || session.HardwareWriteOccurred)
            {
                // A session that stopped being a Testing no-op baseline loses its policy, and the
                // result projects whatever stage the store now holds.
                _activePolicies.Remove(sessionId);
                return FromSession(session, "Baseline V1K non active.");
            }

            // The window is anchored on UpdatedAtUtc, so any store update to the session moves the
            // window start forward.
            var windowStart = session.UpdatedAtUtc.ToUniversalTime();
            var windowEnd = _utcNow().ToUniversalTime();
            // Guards a zero or negative window, which would happen if the clock is at or before
            // the stored update time.
            if (windowEnd <= windowStart)
                // Tant que la fenetre est vide, la baseline reste active en attente.
                return Running(session, policy, 0, "Baseline V1K en attente du premier intervalle.");
            var telemetry = _telemetry.Collect(windowStart, windowEnd);
            var stability = _stability.Collect(windowStart, windowEnd, null);
            var elapsed = windowEnd - windowStart;
            // For example, with a 600-second minimum and a window that started 300 seconds ago,
            // elapsed is 300 s and this is false, so a NoSamplesYet result below still waits.
            var minimumDurationReached = elapsed >= policy.MinimumObservationDuration;

            // Aucun echantillon runtime pour l'instant, preuve de stabilite disponible et duree
            // minimale non atteinte : on attend passivement la prochaine telemetrie dans la
            // MEME fenetre, sans reinitialiser l'etat.
            if (telemetry.Outcome == PerformanceLabTelemetryOutcome.NoSamplesYet
                && stability.EvidenceAvailable
                && !minimumDurationReached)
            {
                // Success with Running: no abort and no policy removal, so the next poll tries
                // again over the longer window.
                return new PerformanceLabOrchestrationResult(
                    true,
                    PerformanceLabOrchestrationStatus.Running,
                    session.Id,
                    elapsed,
                    policy.MinimumObservationDuration,
                    telemetry.Observations.Count,
                    policy.Guardrails.MinimumSampleCount,
                    false,
                    "Baseline V1K en cours ; aucun echantillon runtime pour l'instant dans cette fenetre, en attente de telemetrie.");
            }

            // Reached after the wait case. Failed telemetry or missing stability evidence aborts
            // the baseline; since no hardware was written, abort needs no restore.
            if (!telemetry.Success || !stability.EvidenceAvailable)
            {
                // The abort reason names the telemetry failure first when both are missing.
                var failed = _lab.Abort(
                    session.Id,
                    !telemetry.Success
                        ? "Baseline V1K interrompue : telemetrie runtime indisponible."
                        : "Baseline V1K interrompue : preuve de stabilite Windows indisponible.");
                // The policy is dropped even if Abort itself failed, so later polls go through the
                // stored-state path.
                _activePolicies.Remove(session.Id);
                // The error prefers telemetry, then stability, then the abort's own error.
                return new PerformanceLabOrchestrationResult(
                    false,
                    PerformanceLabOrchestrationStatus.Failed,
                    failed.Session?.Id ?? session.Id,
                    elapsed,
                    policy.MinimumObservationDuration,
                    telemetry.Observations.Count,
                    policy.Guardrails.MinimumSampleCount,
                    false,
                    failed.Reason,
                    telemetry.Error ?? stability.Error ?? failed.Error);
            }
            // Any critical alert in the telemetry, or an observed stability failure, forces
            // finalisation even when samples are short.
            var criticalSignal = telemetry.CriticalAlertCount > 0 || stability.FailureObserved;
            // Readiness is judged on the collected observations against the policy guardrails.
            var enoughEvidence = PerformanceLabEvidenceReadiness.IsSufficient(
                telemetry.Observations,
                policy.Guardrails);

            // Sans signal critique et tant que les preuves runtime sont insuffisantes, on reste
            // Running et la fenetre s'etend. Des qu'une alerte reelle apparait ou que les
            // preuves suffisent, la baseline est finalisee.
            if (!criticalSignal && !enoughEvidence)
            {
                return new PerformanceLabOrchestrationResult(
                    true,
                    PerformanceLabOrchestrationStatus.Running,
                    session.Id,
                    elapsed,
                    policy.MinimumObservationDuration,
                    telemetry.Observations.Count,
                    policy.Guardrails.MinimumSampleCount,
                    false,
                    "Baseline V1K en cours ; preuves runtime pas encore suffisantes (echantillons et/ou couverture temporelle reelle).");
            }

            // The final verdict comes from the validation service, which reads the sources itself
            // with the same guardrails; this method only decides when to ask.
            var final = _lab.CompleteRuntimeBaselineValidation(
                session.Id,
                _telemetry,
                _stability,
                policy.Guardrails);
            // Removed before checking the outcome, so a finalised baseline is never polled twice.
            _activePolicies.Remove(session.Id);
            // A missing session in the final result is reported as a refusal that keeps the
            // elapsed time and policy figures.
            if (final.Session is null)
                return Refused(final.Reason, final.Error, session.Id, elapsed, policy);
            return FromSession(final.Session, final.Reason, elapsed, policy);
        }
    }

    /// <summary>
    /// Builds a candidate preview and arms one confirmation challenge; nothing is written to
    /// hardware. The returned confirmation text must be sent back unchanged to ExecuteCandidate.
    /// </summary>
    public PerformanceLabCandidateServicePreview PreviewCandidate(
        string baselineSessionId,
        PerformanceLabCandidateControl control,
        TimeSpan minimumObservationDuration)
    {
        if (string.IsNullOrWhiteSpace(baselineSessionId))
            return CandidateFailure("Identifiant BaselineVerified obligatoire.");
        lock (_sync)
        {
            // Cleared first, so any refusal below leaves no armed challenge and an older preview
            // can no longer be executed.
            _pendingCandidate = null;
            var policyResult = PreviewPolicy(minimumObservationDuration);
            if (!policyResult.Success || policyResult.Policy is null)
                return CandidateFailure(policyResult.Reason, policyResult.Error, baselineSessionId);
            // Candidates are planned from the baseline session, and one is chosen below by control
            // kind.
            var planned = _lab.PlanInitialCandidates(baselineSessionId);
            if (!planned.Success)
                return CandidateFailure(planned.Reason, planned.Error, baselineSessionId);
            var candidate = planned.Candidates.FirstOrDefault(value => value.Control == control);
            // With no candidate for the control, the first planner rejection whose text starts
            // with the control name, ignoring case, becomes the reason; otherwise a generic
            // message is used.
            if (candidate is null)
            {
                return CandidateFailure(
                    planned.Rejections.FirstOrDefault(value =>
                        value.StartsWith(control.ToString(), StringComparison.OrdinalIgnoreCase))
                    ?? "Aucun candidat V1G disponible pour ce controle.", null, baselineSessionId, control);
            }

            // Checked after planning: the baseline must still be BaselineVerified when the
            // challenge is armed.
            var baseline = FindSession(baselineSessionId);
            if (baseline is null || baseline.Stage != PerformanceLabValidationStage.BaselineVerified)
                return CandidateFailure("La baseline n'est plus BaselineVerified.", null, baselineSessionId, control);

            // The "N" format gives 32 hex digits with no dashes, which BuildConfirmationText
            // relies on when it takes the first eight.
            var challengeId = Guid.NewGuid().ToString("N");
            var confirmation = BuildConfirmationText(
                control,
                candidate.BaselineValue,
                candidate.TargetValue,
                minimumObservationDuration,
                challengeId);
            // Snapshots every value ExecuteCandidate must re-check, including the profile id and
            // the policy in force at preview time.
            _pendingCandidate = new PendingCandidateChallenge(
                challengeId,
                confirmation,
                baselineSessionId,
                baseline.ProfileId,
                control,
                candidate.BaselineValue,
                candidate.TargetValue,
                candidate.SoftwareQuantum,
                candidate.Tuning,
                policyResult.Policy);
            // Echoes the software bounds and sample requirement so the caller can show what the
            // confirmation covers.
            return new PerformanceLabCandidateServicePreview(
                true,
                baselineSessionId,
                baseline.ProfileId,
                control,
                candidate.BaselineValue,
                candidate.TargetValue,
                candidate.SoftwareQuantum,
                candidate.MinimumSoftwareValue,
                candidate.MaximumSoftwareValue,
                policyResult.Policy.MinimumObservationDuration,
                policyResult.Policy.Guardrails.MinimumSampleCount,
                challengeId,
                confirmation,
                "Preview candidat V1K prete. Aucune ecriture n'a ete effectuee.");
        }
    }

    /// <summary>
    /// Applies the previewed candidate only when the challenge id and the confirmation text both
    /// match exactly, after trimming. The policy, the planned values and the profile must not have
    /// drifted since the preview.
    /// </summary>
    public PerformanceLabOrchestrationResult ExecuteCandidate(string challengeId, string confirmationText)
    {
        lock (_sync)
        {
            // A missing, blank or different challenge id is refused; the id comparison is
            // case-sensitive.
            if (_pendingCandidate is null
                || string.IsNullOrWhiteSpace(challengeId)
                || !string.Equals(challengeId.Trim(), _pendingCandidate.ChallengeId, StringComparison.Ordinal))
            {
                return Refused("Challenge candidat V1K absent, inconnu ou remplace.");
            }
            var pending = _pendingCandidate;
            // A wrong confirmation keeps the challenge armed, so the caller may retry with the
            // exact text.
            if (!string.Equals(confirmationText?.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
                return Refused("Confirmation exacte absente. Aucun write demande.");
            // Consumed from here on: any later refusal needs a new preview, which stops one
            // confirmation from being replayed.
            _pendingCandidate = null;

            // The policy is rebuilt with the previewed duration and compared on its stable fields;
            // sample counts are excluded from that comparison.
            var policyResult = PreviewPolicy(pending.Policy.MinimumObservationDuration);
            if (!policyResult.Success || policyResult.Policy is null
                || !StableSecurityPolicyElementsMatch(policyResult.Policy, pending.Policy))
            {
                return Refused("La policy thermique/runtime a change depuis la preview. Nouvelle preview obligatoire.", policyResult.Error);
            }
            // Garde la policy exigeant le plus grand nombre d'echantillons entre la preview
            // et l'execution.
            var executionPolicy = policyResult.Policy.Guardrails.MinimumSampleCount
                >= pending.Policy.Guardrails.MinimumSampleCount
                ? policyResult.Policy
                : pending.Policy;

            // Re-plans from the same baseline and compares bit-for-bit, so any change in baseline,
            // target, quantum or tuning forces a new preview.
            var plan = _lab.PlanInitialCandidates(pending.BaselineSessionId);
            var currentCandidate = plan.Candidates.FirstOrDefault(value =>
                value.Control == pending.Control);
            if (!plan.Success || currentCandidate is null
                || !Same(currentCandidate.BaselineValue, pending.BaselineValue)
                || !Same(currentCandidate.TargetValue, pending.TargetValue)
                || !Same(currentCandidate.SoftwareQuantum, pending.SoftwareQuantum)
                || !PerformanceLabCandidateBuilder.SameTuning(currentCandidate.Tuning, pending.Tuning))
            {
                return Refused("Le candidat V1G a change depuis la preview. Nouvelle preview obligatoire.", plan.Error);
            }

            // Prepares a session from the tuning snapshot taken at preview, not from the fresh
            // plan.
            var prepared = _lab.PrepareExplicitCandidate(
                pending.BaselineSessionId,
                pending.Tuning,
                "performance-lab-v1k-service-planner");
            if (!prepared.Success || prepared.Session is null)
                return Refused(prepared.Reason, prepared.Error);
            // Compared ignoring case with the profile id captured at preview time.
            if (!string.Equals(prepared.Session.ProfileId, pending.ProfileId, StringComparison.OrdinalIgnoreCase))
                return Refused("Le profil GameBoost lie au candidat a change.");

            // Starting the validation is the step that writes hardware; the service runs it as a
            // transaction.
            var started = _lab.StartExplicitCandidateValidation(prepared.Session.Id);
            // On failure the stored session, if any, is projected with the service's reason.
            if (!started.Success || started.Session is null)
                return FromSession(started.Session, started.Reason);
            // Success alone is not enough: the session must be in Testing with a confirmed
            // hardware write and an apply time before a policy is registered.
            if (started.Session.Stage != PerformanceLabValidationStage.Testing
                || !started.Session.HardwareWriteOccurred
                || !started.Session.AppliedAtUtc.HasValue)
            {
                return FromSession(started.Session, "Le candidat n'est pas entre en Testing transactionnel.");
            }
            // Once registered, the session shows up in GetActiveCandidateSessionIds and can be
            // advanced by PollCandidate.
            _activePolicies[started.Session.Id] = executionPolicy;
            return Running(started.Session, executionPolicy, 0, "Candidat V1K applique par transaction V1F/V1E ; validation soutenue active.");
        }
    }

    /// <summary>
    /// Delegates under the lock so a reset cannot interleave with a running flow.
    /// </summary>
    public PerformanceLabOperationResult ResetGameBoostProfile()
    {
        lock (_sync)
        {
            return _lab.ResetGameBoostProfile();
        }
    }

    /// <summary>
    /// Aborts a running no-op baseline; any other session or stage is refused without touching the
    /// store.
    /// </summary>
    public PerformanceLabOrchestrationResult CancelBaseline(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Refused("Identifiant baseline obligatoire.");
        lock (_sync)
        {
            var session = FindSession(sessionId);
            if (session is null
                || session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != true
                || session.HardwareWriteOccurred)
            {
                return Refused(
                    "Annulation baseline refusee : baseline Testing no-op attendue.",
                    sessionId: sessionId);
            }
            var result = _lab.Abort(session.Id, "Baseline Performance Lab annulee par demande explicite.");
            // The policy is removed even when Abort fails.
            _activePolicies.Remove(session.Id);
            if (!result.Success || result.Session is null)
                return Refused(result.Reason, result.Error, session.Id);
            // Elapsed and minimum duration are left null; the sample counts come from the
            // session's stored evidence, or zero when it has none.
            return new PerformanceLabOrchestrationResult(
                true,
                PerformanceLabOrchestrationStatus.Cancelled,
                result.Session.Id,
                null,
                null,
                result.Session.Evidence?.UniqueSampleCount ?? 0,
                result.Session.Evidence?.Guardrails.MinimumSampleCount ?? 0,
                false,
                "Baseline annulee proprement ; aucun write materiel n'avait eu lieu.");
        }
    }

    /// <summary>
    /// Asks the service to cancel and restore. Cancelled is reported only when the session ends
    /// Aborted with restore confirmed, RecoveryRequired is reported as such, and every other
    /// outcome is a refusal.
    /// </summary>
    public PerformanceLabOrchestrationResult CancelCandidate(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Refused("Identifiant candidat obligatoire.");
        lock (_sync)
        {
            // Cette API ne contourne pas la transaction: elle demande au controleur d'annuler
            // la validation du candidat et de restaurer l'etat d'avant candidat.
            var result = _lab.CancelExplicitCandidateValidation(sessionId, "Annulation demandee via Performance Lab Service.");
            // The local policy is dropped whatever the service returned, so a later poll reads the
            // stored state.
            _activePolicies.Remove(sessionId);
            if (result.Session is null)
                return Refused(result.Reason, result.Error, sessionId);
            if (result.Session.Stage == PerformanceLabValidationStage.Aborted
                && result.Session.RestoreConfirmed)
            {
                // Elapsed runs from the stored apply time to now, both in UTC; without an apply
                // time it is null.
                return new PerformanceLabOrchestrationResult(
                    true,
                    PerformanceLabOrchestrationStatus.Cancelled,
                    result.Session.Id,
                    result.Session.AppliedAtUtc is { } appliedAt
                        ? _utcNow().ToUniversalTime() - appliedAt.ToUniversalTime()
                        : null,
                    null,
                    result.Session.Evidence?.UniqueSampleCount ?? 0,
                    result.Session.Evidence?.Guardrails.MinimumSampleCount ?? 0,
                    true,
                    result.Reason,
                    result.Error);
            }
            // Success is false because the restore did not complete and the session needs
            // recovery.
            if (result.Session.Stage == PerformanceLabValidationStage.RecoveryRequired)
            {
                return new PerformanceLabOrchestrationResult(
                    false,
                    PerformanceLabOrchestrationStatus.RecoveryRequired,
                    result.Session.Id,
                    null,
                    null,
                    result.Session.Evidence?.UniqueSampleCount ?? 0,
                    result.Session.Evidence?.Guardrails.MinimumSampleCount ?? 0,
                    false,
                    result.Reason,
                    result.Error);
            }
            return Refused(result.Reason, result.Error, result.Session.Id);
        }
    }

    /// <summary>
    /// Advances one candidate poll through a sustained-validation coordinator built with the stored
    /// policy. The coordinator decides the outcome; this method maps its status and drops the
    /// policy once the session stops running.
    /// </summary>
    public PerformanceLabOrchestrationResult PollCandidate(string sessionId, string? workloadExecutableName = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return Refused("Identifiant candidat obligatoire.");
        lock (_sync)
        {
            // With no live policy, typically after a restart, only a stored terminal or recovery
            // state is reported and no activity is resumed.
            if (!_activePolicies.TryGetValue(sessionId, out var policy))
            {
                return FromStoredTerminalOrRefused(
                    sessionId,
                    "Aucune policy V1K active pour ce candidat. En cas de redemarrage, la transaction doit etre traitee par recovery.");
            }
            // The coordinator is rebuilt on each poll, so the policy map and the store are the
            // only state carried between polls.
            var coordinator = new PerformanceLabSustainedValidationCoordinator(
                _lab,
                _telemetry,
                _stability,
                policy,
                _utcNow);
            var progress = coordinator.Poll(sessionId, workloadExecutableName);
            // Any non-Running status ends local tracking, including verified, failed, recovery and
            // unmapped outcomes.
            if (progress.Status != PerformanceLabSustainedValidationStatus.Running)
                _activePolicies.Remove(sessionId);
            // Statuses without a mapping become Refused.
            var status = progress.Status switch
            {
                PerformanceLabSustainedValidationStatus.Running => PerformanceLabOrchestrationStatus.Running,
                PerformanceLabSustainedValidationStatus.CandidateVerified => PerformanceLabOrchestrationStatus.CandidateVerified,
                PerformanceLabSustainedValidationStatus.Failed => PerformanceLabOrchestrationStatus.Failed,
                PerformanceLabSustainedValidationStatus.RecoveryRequired => PerformanceLabOrchestrationStatus.RecoveryRequired,
                _ => PerformanceLabOrchestrationStatus.Refused
            };
            // Success covers Running and CandidateVerified only.
            return new PerformanceLabOrchestrationResult(
                progress.Status is PerformanceLabSustainedValidationStatus.Running or PerformanceLabSustainedValidationStatus.CandidateVerified,
                status,
                progress.SessionId,
                progress.Elapsed,
                progress.MinimumObservationDuration,
                progress.ObservedSampleCount,
                progress.RequiredSampleCount,
                progress.RestoreConfirmed,
                progress.Reason,
                progress.Error);
        }
    }

    /// <summary>
    /// Reloads the store on every call; an invalid store returns null just like an unknown id, so
    /// callers treat both as a missing session.
    /// </summary>
    private PerformanceLabValidationSession? FindSession(string sessionId)
    {
        var load = _lab.Load();
        return load.Status == PerformanceLabStoreStatus.Valid
            ? load.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Without a live policy, a stored terminal or recovery session reports its own reason. A
    /// session still in Testing is refused with the fallback reason; any other stage reports the
    /// fallback reason, with its stored stage.
    /// </summary>
    private PerformanceLabOrchestrationResult FromStoredTerminalOrRefused(string sessionId, string fallbackReason)
    {
        // An unknown session gets the fallback reason with the caller's id.
        var session = FindSession(sessionId);
        if (session is null)
            return Refused(fallbackReason, sessionId: sessionId);
        // Terminal and recovery sessions keep their own stored reason.
        if (session.IsTerminal || session.RequiresRecovery)
            return FromSession(session, session.Reason);
        // Testing without a live policy is refused rather than reported as Running, so no activity
        // is claimed.
        if (session.Stage == PerformanceLabValidationStage.Testing)
            return Refused(fallbackReason, sessionId: session.Id);
        // Other stages, such as BaselineVerified or CandidateReady, report their mapped status
        // with the fallback reason.
        return FromSession(session, fallbackReason);
    }

    /// <summary>
    /// Maps a stored stage to a result. Testing maps to Running, Aborted to Cancelled, and any
    /// stage without a mapping to Refused. Only Running, BaselineVerified and CandidateVerified
    /// count as success.
    /// </summary>
    private static PerformanceLabOrchestrationResult FromSession(
        PerformanceLabValidationSession? session,
        string reason,
        TimeSpan? elapsed = null,
        PerformanceLabSustainedValidationPolicy? policy = null)
    {
        // A null session gives a refusal with no id, keeping any elapsed time and policy figures
        // passed in.
        if (session is null)
        {
            return new PerformanceLabOrchestrationResult(
                false,
                PerformanceLabOrchestrationStatus.Refused,
                null,
                elapsed,
                policy?.MinimumObservationDuration,
                0,
                policy?.Guardrails.MinimumSampleCount ?? 0,
                false,
                reason);
        }
        var status = session.Stage switch
        {
            PerformanceLabValidationStage.Testing => PerformanceLabOrchestrationStatus.Running,
            PerformanceLabValidationStage.BaselineVerified => PerformanceLabOrchestrationStatus.BaselineVerified,
            PerformanceLabValidationStage.CandidateVerified => PerformanceLabOrchestrationStatus.CandidateVerified,
            PerformanceLabValidationStage.RecoveryRequired => PerformanceLabOrchestrationStatus.RecoveryRequired,
            PerformanceLabValidationStage.Aborted => PerformanceLabOrchestrationStatus.Cancelled,
            PerformanceLabValidationStage.Failed => PerformanceLabOrchestrationStatus.Failed,
            _ => PerformanceLabOrchestrationStatus.Refused
        };
        var success = status is PerformanceLabOrchestrationStatus.Running
            or PerformanceLabOrchestrationStatus.BaselineVerified
            or PerformanceLabOrchestrationStatus.CandidateVerified;
        // The required sample count prefers the live policy, then the stored evidence guardrails,
        // then zero; the observed count always comes from stored evidence.
        return new PerformanceLabOrchestrationResult(
            success,
            status,
            session.Id,
            elapsed,
            policy?.MinimumObservationDuration,
            session.Evidence?.UniqueSampleCount ?? 0,
            policy?.Guardrails.MinimumSampleCount ?? session.Evidence?.Guardrails.MinimumSampleCount ?? 0,
            session.RestoreConfirmed,
            reason,
            session.Error)
        {
            IsRecalibration = session.IsRecalibration
        };
    }

    /// <summary>
    /// Reports zero elapsed time whether or not the session was applied; the real elapsed time
    /// comes from later polls.
    /// </summary>
    private static PerformanceLabOrchestrationResult Running(
        PerformanceLabValidationSession session,
        PerformanceLabSustainedValidationPolicy policy,
        int observedSamples,
        string reason) =>
        new(
            true,
            PerformanceLabOrchestrationStatus.Running,
            session.Id,
            session.AppliedAtUtc.HasValue ? TimeSpan.Zero : TimeSpan.Zero,
            policy.MinimumObservationDuration,
            observedSamples,
            policy.Guardrails.MinimumSampleCount,
            session.RestoreConfirmed,
            reason)
        {
            IsRecalibration = session.IsRecalibration
        };

    /// <summary>
    /// Every refusal reports zero observed samples and no restore; the elapsed time and policy
    /// figures are filled in only when passed.
    /// </summary>
    private static PerformanceLabOrchestrationResult Refused(
        string reason,
        string? error = null,
        string? sessionId = null,
        TimeSpan? elapsed = null,
        PerformanceLabSustainedValidationPolicy? policy = null) =>
        new(
            false,
            PerformanceLabOrchestrationStatus.Refused,
            sessionId,
            elapsed,
            policy?.MinimumObservationDuration,
            0,
            policy?.Guardrails.MinimumSampleCount ?? 0,
            false,
            reason,
            error);

    /// <summary>
    /// The required sample count is zero and every value field is null, so a failed preview carries
    /// no figures the caller could confirm.
    /// </summary>
    private static PerformanceLabCandidateServicePreview CandidateFailure(
        string reason,
        string? error = null,
        string? baselineSessionId = null,
        PerformanceLabCandidateControl? controlKind = null) =>
        new(
            false,
            baselineSessionId,
            null,
            controlKind,
            null,
            null,
            null,
            null,
            null,
            null,
            0,
            null,
            null,
            reason,
            error);

    /// <summary>
    /// Builds the exact text the caller must send back. For PowerLimit, baseline 100, target 105.5
    /// and 30 minutes, the text is VALIDER-POWER-100-105.5-1800S- followed by the first eight
    /// challenge digits in upper case.
    /// </summary>
    private static string BuildConfirmationText(
        PerformanceLabCandidateControl control,
        double baseline,
        double target,
        TimeSpan duration,
        string challengeId)
    {
        // Controls without a label throw, so a preview is never armed for an unknown control.
        var kind = control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => "CORE",
            PerformanceLabCandidateControl.GpuMemoryClockOffset => "MEM",
            PerformanceLabCandidateControl.PowerLimit => "POWER",
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
            _ => throw new ArgumentOutOfRangeException(nameof(control))
        };
        // The invariant culture and the "0.########" format give a dot separator, no grouping and
        // no trailing zeros, so the text stays the same on any locale.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"VALIDER-{kind}-{baseline:0.########}-{target:0.########}-{duration.TotalSeconds:0.###}S-{challengeId[..8].ToUpperInvariant()}");
    }

    /// <summary>
    /// Compares raw bits, so values must match exactly; 0.0 and -0.0 differ, while a NaN matches a
    /// NaN with the same bits.
    /// </summary>
    private static bool Same(double left, double right) =>
        BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    /// <summary>
    /// Two nulls are equal; a single null never matches a value.
    /// </summary>
    private static bool Same(double? left, double? right)
    {
        if (left is null && right is null) return true;
        if (left is null || right is null) return false;
        return Same(left.Value, right.Value);
    }

    /// <summary>
    /// Compares the durations, the CPU and GPU thermal profile names (case-sensitive) and the
    /// critical temperatures bit-for-bit; a drift in any of them forces a new preview.
    /// </summary>
    private static bool StableSecurityPolicyElementsMatch(
        PerformanceLabSustainedValidationPolicy current,
        PerformanceLabSustainedValidationPolicy pending) =>
        current.MinimumObservationDuration == pending.MinimumObservationDuration
        && string.Equals(current.CpuThermalProfileName, pending.CpuThermalProfileName, StringComparison.Ordinal)
        && string.Equals(current.GpuThermalProfileName, pending.GpuThermalProfileName, StringComparison.Ordinal)
        && Same(current.Guardrails.CpuCriticalTemperatureC, pending.Guardrails.CpuCriticalTemperatureC)
        && Same(current.Guardrails.GpuCriticalTemperatureC, pending.Guardrails.GpuCriticalTemperatureC)
        && current.Guardrails.MinimumObservationDuration == pending.Guardrails.MinimumObservationDuration;

    /// <summary>
    /// Snapshot taken by PreviewCandidate that ExecuteCandidate checks against the re-planned
    /// candidate and the fresh policy.
    /// </summary>
    private sealed record PendingCandidateChallenge(
        string ChallengeId,
        string ConfirmationText,
        string BaselineSessionId,
        string ProfileId,
        PerformanceLabCandidateControl Control,
        double BaselineValue,
        double TargetValue,
        double SoftwareQuantum,
        SentinelValidatedTuning Tuning,
        PerformanceLabSustainedValidationPolicy Policy);
}
