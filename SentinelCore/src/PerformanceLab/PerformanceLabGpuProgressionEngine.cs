/*
 * Drives a GPU tuning progression that raises one control by a fixed quantum per step, keeping the
 * last value that passed sustained validation. PreviewProgression checks the baseline, the plan
 * and earlier progressions, then stores one pending challenge and returns its exact confirmation
 * text. StartProgression consumes that challenge and applies the first step. Repeated
 * PollProgression calls then advance, fail or stop at the maximum bound, and CancelProgression or
 * ReconcileAfterRestart close a progression. Every public method that touches the pending
 * challenge, the active policies or the progression store takes _sync, so these calls run one at a
 * time.
 */
using Sentinel.Core.Hardware.Profiles;
using System.Globalization;

namespace Sentinel.Core.PerformanceLab;

// ---------------------------------------------------------------------------
// Couche métier autoritaire de progression GPU.
//
// Fonde sur les primitives déjà livrées plutôt que de les répliquer :
//   - ce fichier n'écrit jamais directement de hardware ;
//   - palier = candidat unique via PerformanceLabCandidatePlanner ;
//   - validation de chaque palier = PerformanceLabSustainedValidationCoordinator,
//     avec promotion interne CandidateVerified avant palier suivant
//     (jamais cumul, jamais restore intermédiaire) ;
//   - arrêt sur échec, borne provider, annulation, RecoveryRequired.
// ---------------------------------------------------------------------------

public sealed class PerformanceLabGpuProgressionEngine
{
    /// <summary>
    /// Plans candidates, loads validation sessions, and prepares, starts and cancels the explicit
    /// candidate sessions that each step runs through.
    /// </summary>
    private readonly PerformanceLabValidationService _lab;
    /// <summary>
    /// Telemetry and stability sources are only passed on to the coordinator that each poll builds.
    /// </summary>
    private readonly IPerformanceLabTelemetrySource _telemetry;
    private readonly IPerformanceLabStabilitySource _stability;
    /// <summary>
    /// Persisted progression states; every state change is written back through PersistAndReport,
    /// which replaces the entry with the same Id.
    /// </summary>
    private readonly PerformanceLabGpuProgressionStore _store;
    /// <summary>
    /// Turns a minimum observation duration into a sustained-validation policy; it is called at
    /// preview time and again before each later step, because a failed result must stop the
    /// progression.
    /// </summary>
    private readonly Func<TimeSpan, PerformanceLabSustainedValidationPolicyResult> _previewPolicy;
    /// <summary>
    /// Clock shared with the coordinator; its result is passed through ToUniversalTime before it is
    /// stored.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    // modifié uniquement sous _sync
    private PendingProgressionChallenge? _pendingProgression;
    /// <summary>
    /// Single lock for the pending challenge, the active policy map and all read-modify-write
    /// cycles on the store.
    /// </summary>
    private readonly object _sync = new();
    // progressionId -> policy active (uniquement pendant Running, à la même période d'accès sous _sync
    // que _store). Non persisté; après redémarrage les progressions actives sont clôturées par ReconcileAfterRestart.
    private readonly Dictionary<string, PerformanceLabSustainedValidationPolicy> _activePolicies =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// All dependencies except the clock are required; a null clock falls back to DateTime.UtcNow.
    /// </summary>
    public PerformanceLabGpuProgressionEngine(
        PerformanceLabValidationService lab,
        IPerformanceLabTelemetrySource telemetry,
        IPerformanceLabStabilitySource stability,
        PerformanceLabGpuProgressionStore store,
        Func<TimeSpan, PerformanceLabSustainedValidationPolicyResult> previewPolicy,
        Func<DateTime>? utcNow = null)
    {
        _lab = lab ?? throw new ArgumentNullException(nameof(lab));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _stability = stability ?? throw new ArgumentNullException(nameof(stability));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _previewPolicy = previewPolicy ?? throw new ArgumentNullException(nameof(previewPolicy));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Read-only. Aucun challenge ni écriture. Prépare l'UI avant confirmation.
    /// </summary>
    public PerformanceLabGpuProgressionPreview PreviewProgression(
        string baselineSessionId,
        PerformanceLabCandidateControl control,
        TimeSpan minimumObservationDuration)
    {
        // A blank id fails before the lock is taken, so it leaves any current pending challenge in
        // place.
        if (string.IsNullOrWhiteSpace(baselineSessionId))
        {
            return PreviewFailure("Identifiant BaselineVerified obligatoire.");
        }

        // From here on a failing preview also leaves no challenge, because the pending challenge
        // is cleared before any check.
        lock (_sync)
        {
            // Only one challenge exists at a time: every later preview, even one that fails,
            // invalidates the previous challenge id.
            _pendingProgression = null;
            // The policy is resolved at preview time and stored in the challenge, so the first
            // step uses this policy and not one computed at Start.
            var policyResult = _previewPolicy(minimumObservationDuration);
            if (!policyResult.Success || policyResult.Policy is null)
            {
                return PreviewFailure(policyResult.Reason, policyResult.Error);
            }

            // Gives the candidate that Start must later match value for value.
            var planResult = _lab.PlanInitialCandidates(baselineSessionId);
            if (!planResult.Success)
            {
                return PreviewFailure(planResult.Reason, planResult.Error);
            }

            // Only the candidate for the requested control is kept; if none exists, the rejection
            // whose text begins with the control's enum name becomes the reason.
            var candidate = planResult.Candidates.FirstOrDefault(value => value.Control == control);
            if (candidate is null)
            {
                return PreviewFailure(
                    planResult.Rejections.FirstOrDefault(value => value.StartsWith(control.ToString(), StringComparison.OrdinalIgnoreCase))
                        ?? "Aucun candidat disponible pour ce controle.");
            }

            // The baseline is read again from the lab store so that a session that has moved past
            // BaselineVerified, or has no Baseline data, is refused.
            var labLoad = _lab.Load();
            if (labLoad.Status != PerformanceLabStoreStatus.Valid)
            {
                return PreviewFailure("Magasin Performance Lab indisponible.", labLoad.Warning);
            }

            // Session ids are matched without regard to case, as progression ids are elsewhere.
            var baseline = labLoad.Sessions.FirstOrDefault(session =>
                string.Equals(session.Id, baselineSessionId, StringComparison.OrdinalIgnoreCase));
            if (baseline is null
                || baseline.Stage != PerformanceLabValidationStage.BaselineVerified
                || baseline.Baseline is null)
            {
                return PreviewFailure("La baseline n'est plus BaselineVerified.");
            }

            // Only an Invalid store blocks the preview; any other status still lets the loaded
            // progressions be searched.
            var progressionLoad = _store.Load();
            if (progressionLoad.Status == PerformanceLabGpuProgressionStoreStatus.Invalid)
            {
                return PreviewFailure("Magasin de progression GPU invalide.", progressionLoad.Warning);
            }

            // Identity is control plus hardware fingerprint, capability fingerprint, provider and
            // device. Cancelled and StoppedAtBound progressions do not block, but a Running one or
            // one StoppedOnFailure for the same identity does.
            var existing = progressionLoad.Progressions.FirstOrDefault(progression =>
                SameIdentity(progression, baseline.CreatedForHardwareFingerprint, baseline.CreatedForCapabilityFingerprint,
                    baseline.ProviderName, baseline.Baseline.DeviceId, control)
                && progression.Status is PerformanceLabGpuProgressionStatus.Running
                    or PerformanceLabGpuProgressionStatus.StoppedOnFailure);
            if (existing is not null)
            {
                if (existing.Status == PerformanceLabGpuProgressionStatus.Running)
                {
                    return PreviewFailure("Une progression GPU est deja active pour ce controle sur ce hardware.");
                }
                if (existing.Status == PerformanceLabGpuProgressionStatus.StoppedOnFailure)
                {
                    return PreviewFailure(
                        $"Un palier a deja echoue pour ce hardware/provider/driver/schema " +
                        $"(valeur refusee : {existing.FailedValue?.ToString(CultureInfo.InvariantCulture)}). " +
                        "Nouvelle progression refusee tant que l'identite ne change pas.");
                }
            }

            // The challenge id is 32 lowercase hex digits; its first eight become part of the
            // confirmation text.
            var challengeId = Guid.NewGuid().ToString("N");
            // Example: core offset, baseline 0, quantum 15 and 300 s give
            // "PROGRESSION-CORE-0-15-300S-" followed by the first eight id characters in upper
            // case.
            var confirmationText = BuildConfirmationText(control, candidate.BaselineValue, candidate.SoftwareQuantum, minimumObservationDuration, challengeId);
            // Snapshot of identity, plan values and policy. Start builds the progression from this
            // snapshot, not from a new read of the baseline.
            _pendingProgression = new PendingProgressionChallenge(
                challengeId,
                confirmationText,
                baselineSessionId,
                baseline.ProfileId,
                baseline.CreatedForHardwareFingerprint,
                baseline.CreatedForCapabilityFingerprint,
                baseline.ProviderName,
                baseline.Baseline.DeviceId,
                control,
                candidate.BaselineValue,
                candidate.SoftwareQuantum,
                candidate.MinimumSoftwareValue,
                candidate.MaximumSoftwareValue,
                policyResult.Policy,
                minimumObservationDuration);

            // The duration reported is the one from the policy, which may differ from the
            // requested minimumObservationDuration.
            return new PerformanceLabGpuProgressionPreview(
                Success: true,
                BaselineSessionId: baselineSessionId,
                Control: control,
                BaselineValue: candidate.BaselineValue,
                Quantum: candidate.SoftwareQuantum,
                MinimumSoftwareValue: candidate.MinimumSoftwareValue,
                MaximumSoftwareValue: candidate.MaximumSoftwareValue,
                MinimumObservationDuration: policyResult.Policy.MinimumObservationDuration,
                RequiredSampleCount: policyResult.Policy.Guardrails.MinimumSampleCount,
                ChallengeId: challengeId,
                ConfirmationText: confirmationText,
                Reason: "Preview progression GPU prete. Aucune ecriture n'a ete effectuee.",
                Error: null);
        }
    }

    /// <summary>
    /// Premier palier borné : baseline + quantum, une seule tentative.
    /// </summary>
    public PerformanceLabGpuProgressionResult StartProgression(string challengeId, string confirmationText)
    {
        // The challenge id is trimmed and compared with ordinal rules, so case matters against the
        // lowercase id that the preview produced.
        lock (_sync)
        {
            if (_pendingProgression is null
                || string.IsNullOrWhiteSpace(challengeId)
                || !string.Equals(challengeId.Trim(), _pendingProgression.ChallengeId, StringComparison.Ordinal))
            {
                return Refused("Challenge progression GPU absent, inconnu ou remplace.");
            }

            var pending = _pendingProgression;
            // The confirmation must match exactly after trimming; a null confirmation never
            // matches.
            if (!string.Equals(confirmationText?.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
            {
                return Refused("Confirmation exacte absente. Aucun write demande.");
            }

            // The challenge is consumed before the re-plan, so a plan mismatch below also forces a
            // new preview.
            _pendingProgression = null; // single-shot

            // Re-plan at start must match the challenged plan exactly.
            var planResult = _lab.PlanInitialCandidates(pending.BaselineSessionId);
            // Plan values are compared bit for bit through Same; any drift, even one that would
            // pass a normal == comparison, refuses the start.
            var candidate = planResult.Candidates.FirstOrDefault(value => value.Control == pending.Control);
            if (!planResult.Success || candidate is null
                || !Same(candidate.BaselineValue, pending.BaselineValue)
                || !Same(candidate.SoftwareQuantum, pending.Quantum)
                || !Same(candidate.MinimumSoftwareValue, pending.MinimumSoftwareValue)
                || !Same(candidate.MaximumSoftwareValue, pending.MaximumSoftwareValue))
            {
                return Refused("Le plan a change depuis la preview. Nouvelle preview obligatoire.", planResult.Error);
            }

            // The same timestamp serves as CreatedAtUtc, UpdatedAtUtc and the time of the first
            // attempt.
            var now = _utcNow().ToUniversalTime();
            // ValidatedValue starts at the baseline. Throughout the run, the value under test is
            // always ValidatedValue + Quantum, which poll, cancel and reconcile rely on.
            var state = new PerformanceLabGpuProgressionState(
                Id: Guid.NewGuid().ToString("N"),
                ProfileId: pending.ProfileId,
                CreatedForHardwareFingerprint: pending.HardwareFingerprint,
                CreatedForCapabilityFingerprint: pending.CapabilityFingerprint,
                ProviderName: pending.ProviderName,
                DeviceId: pending.DeviceId,
                Control: pending.Control,
                BaselineSessionId: pending.BaselineSessionId,
                MinimumObservationDuration: pending.MinimumObservationDuration,
                Quantum: pending.Quantum,
                MinimumSoftwareValue: pending.MinimumSoftwareValue,
                MaximumSoftwareValue: pending.MaximumSoftwareValue,
                CreatedAtUtc: now,
                UpdatedAtUtc: now,
                Status: PerformanceLabGpuProgressionStatus.Running,
                ValidatedValue: pending.BaselineValue,
                Reason: "Progression GPU demarree.");

            // First target is baseline + quantum, for example 0 + 15 = 15. TryAttemptStep returns
            // either a Running state with a session or a StoppedOnFailure state.
            var firstAttempt = TryAttemptStep(state, pending.BaselineValue + pending.Quantum, pending.Policy, now);
            // Both outcomes are stored; only the Running one has a policy registered in
            // _activePolicies.
            return PersistAndReport(firstAttempt);
        }
    }

    /// <summary>
    /// Interroge une progression active. Sur CandidateVerified écrit le palier validé, puis essaie
    /// aussitôt le suivant ; s'arrête en cas d'échec ou d'atteinte de borne.
    /// </summary>
    public PerformanceLabGpuProgressionResult PollProgression(string progressionId, string? workloadExecutableName = null)
    {
        // Blank ids are refused outside the lock with no progression id in the result.
        if (string.IsNullOrWhiteSpace(progressionId))
        {
            return Refused("Identifiant de progression obligatoire.");
        }

        lock (_sync)
        {
            // FindProgression returns null both for an unknown id and for a store that is not
            // Valid.
            var state = FindProgression(progressionId);
            if (state is null)
            {
                return Refused("Progression GPU introuvable.", progressionId: progressionId);
            }
            // Terminal progressions are reported as stored and no session is touched.
            if (state.Status is not PerformanceLabGpuProgressionStatus.Running)
            {
                return FromState(state, state.Reason);
            }
            // A Running state with no in-memory policy cannot be polled; this is the case after a
            // restart, because the map is not persisted.
            if (!_activePolicies.TryGetValue(progressionId, out var policy) || string.IsNullOrWhiteSpace(state.CurrentSessionId))
            {
                return Refused(
                    "Aucune policy active pour cette progression GPU. En cas de redemarrage, la transaction doit etre traitee par recovery.",
                    progressionId: progressionId);
            }

            // A new coordinator is built on each poll from the stored policy, so this engine keeps
            // no coordinator state between polls.
            var coordinator = new PerformanceLabSustainedValidationCoordinator(
                _lab,
                _telemetry,
                _stability,
                policy,
                _utcNow);

            // The coordinator checks the current candidate session against the stored policy and
            // reports Running, CandidateVerified, RecoveryRequired or another terminal status.
            var poll = coordinator.Poll(state.CurrentSessionId, workloadExecutableName);
            // Derived value under test; for example ValidatedValue 30 and Quantum 15 give 45.
            var attemptedValue = state.ValidatedValue + state.Quantum;

            // While validation is still running nothing is persisted, so the store keeps the state
            // written when the step started.
            if (poll.Status is PerformanceLabSustainedValidationStatus.Running)
            {
                return new PerformanceLabGpuProgressionResult(
                    Success: true,
                    Status: PerformanceLabGpuProgressionStatus.Running,
                    ProgressionId: state.Id,
                    ValidatedValue: state.ValidatedValue,
                    AttemptedValue: attemptedValue,
                    MinimumSoftwareValue: state.MinimumSoftwareValue,
                    MaximumSoftwareValue: state.MaximumSoftwareValue,
                    Quantum: state.Quantum,
                    Reason: poll.Reason,
                    Error: null);
            }

            // Every terminal result ends this step's policy. A later step registers its own policy
            // only if TryAttemptStep starts it.
            _activePolicies.Remove(progressionId);
            var now = _utcNow().ToUniversalTime();

            // Statuses other than CandidateVerified and RecoveryRequired are recorded as Failed.
            var stepRecord = new PerformanceLabGpuProgressionStepRecord(
                attemptedValue,
                state.CurrentSessionId!,
                poll.Status switch
                {
                    PerformanceLabSustainedValidationStatus.CandidateVerified => PerformanceLabGpuProgressionStepOutcome.Verified,
                    PerformanceLabSustainedValidationStatus.RecoveryRequired => PerformanceLabGpuProgressionStepOutcome.RecoveryRequired,
                    _ => PerformanceLabGpuProgressionStepOutcome.Failed,
                },
                poll.Reason,
                now);

            // On a non-verified step ValidatedValue keeps the last verified value and FailedValue
            // records the rejected one.
            if (poll.Status != PerformanceLabSustainedValidationStatus.CandidateVerified)
            {
                var failedState = state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                    Reason = $"Progression GPU arretee : {poll.Reason}",
                    Error = poll.Error,
                    CurrentSessionId = null,
                    FailedValue = attemptedValue,
                    History = state.History.Append(stepRecord).ToArray(),
                };
                return PersistAndReport(new PerformanceLabGpuProgressionAttempt(failedState, attemptedValue));
            }

            // Promotion interne CandidateVerified -> next step (jamais cumul).
            var verifiedValue = attemptedValue;
            // Example: after 90 is verified with quantum 15, the next target is 105.
            var nextTarget = verifiedValue + state.Quantum;
            // Only a target strictly above the maximum stops the run: with maximum 100, 105 stops
            // at bound and 90 is kept, while a target of exactly 100 would still be tried.
            if (nextTarget > state.MaximumSoftwareValue)
            {
                // The verified value is promoted and no further session is started.
                var boundState = state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedAtBound,
                    ValidatedValue = verifiedValue,
                    Reason = "Borne maximale provider atteinte ; dernier palier valide conserve.",
                    Error = null,
                    CurrentSessionId = null,
                    History = state.History.Append(stepRecord).ToArray(),
                };
                return PersistAndReport(new PerformanceLabGpuProgressionAttempt(boundState, verifiedValue));
            }

            // Policy preview/start at the next level (observed cadence from actual telemetry).
            var nextPolicyPreview = _previewPolicy(state.MinimumObservationDuration);
            // FailedValue here is nextTarget, a value that was never applied, and History holds
            // the verified step just recorded.
            if (!nextPolicyPreview.Success || nextPolicyPreview.Policy is null)
            {
                var stoppedState = state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                    ValidatedValue = verifiedValue,
                    Reason = $"Progression GPU arretee : cadence runtime pas mesurable pour le palier suivant. {nextPolicyPreview.Reason}",
                    Error = nextPolicyPreview.Error,
                    CurrentSessionId = null,
                    FailedValue = nextTarget,
                    History = state.History.Append(stepRecord).ToArray(),
                };
                return PersistAndReport(new PerformanceLabGpuProgressionAttempt(stoppedState, nextTarget));
            }

            // The verified step is stored in the state before the next attempt, so if
            // TryAttemptStep fails, that state still keeps it.
            var advancedState = state with
            {
                UpdatedAtUtc = now,
                ValidatedValue = verifiedValue,
                History = state.History.Append(stepRecord).ToArray(),
            };
            // TryAttemptStep overwrites Status, Reason, Error and CurrentSessionId, and on success
            // registers nextPolicyPreview.Policy under the same progression id.
            var nextAttempt = TryAttemptStep(
                advancedState,
                nextTarget,
                nextPolicyPreview.Policy,
                now);
            return PersistAndReport(nextAttempt);
        }
    }

    /// <summary>
    /// Annulation volontaire : arrête la validation soutenue et garde le dernier palier validé.
    /// </summary>
    public PerformanceLabGpuProgressionResult CancelProgression(string progressionId)
    {
        // Blank ids are refused outside the lock, as in PollProgression.
        if (string.IsNullOrWhiteSpace(progressionId))
        {
            return Refused("Identifiant de progression obligatoire.");
        }

        lock (_sync)
        {
            var state = FindProgression(progressionId);
            if (state is null)
            {
                return Refused("Progression GPU introuvable.", progressionId: progressionId);
            }

            // Non-running progressions are not cancelled again, except for the one case below.
            if (state.Status is not PerformanceLabGpuProgressionStatus.Running)
            {
                // Early failures in TryAttemptStep append no history, so the last record may be an
                // earlier Verified step, and then this conversion does not apply.
                var lastHistory = state.History.LastOrDefault();
                // The reason check excludes the StoppedOnFailure written below when a cancel could
                // not confirm its restore; that state also ends in a Failed record but must not
                // become Cancelled.
                if (state.Status == PerformanceLabGpuProgressionStatus.StoppedOnFailure
                    && lastHistory?.Outcome == PerformanceLabGpuProgressionStepOutcome.Failed
                    && state.Reason?.StartsWith("Annulation volontaire demandee mais restore non confirme", StringComparison.Ordinal) != true)
                {
                    // A palier that already failed carries no pending restore obligation.
                    // Cancellation of such a terminal StoppedOnFailure only records the operator's intent.
                    var cancelledAfterFailure = state with
                    {
                        UpdatedAtUtc = _utcNow().ToUniversalTime(),
                        Status = PerformanceLabGpuProgressionStatus.Cancelled,
                        Reason = "Annulation volontaire ; le palier avait deja termine avec un restore exact confirme.",
                        Error = null,
                        FailedValue = default,
                    };
                    return PersistAndReport(new PerformanceLabGpuProgressionAttempt(cancelledAfterFailure, state.ValidatedValue));
                }

                // Every other terminal state is reported unchanged and the store is not written.
                return FromState(state, state.Reason);
            }
            // The policy is dropped before the lab call, so later polls are refused whatever the
            // cancel result is.
            _activePolicies.Remove(progressionId);
            var sessionId = state.CurrentSessionId;
            // With no current session there is nothing to cancel, and a successful result is built
            // locally with a null session.
            var cancelResult = string.IsNullOrWhiteSpace(sessionId)
                ? new PerformanceLabOperationResult(true, null!, "Aucune session active a annuler.", null)
                : _lab.CancelExplicitCandidateValidation(sessionId, "Annulation demandee via le moteur de progression GPU.");

            // Restore counts as confirmed only when the returned session reports RestoreConfirmed
            // true; without a session it is treated as confirmed.
            var restoreConfirmed = !string.IsNullOrWhiteSpace(sessionId)
                ? cancelResult.Session?.RestoreConfirmed == true
                : true;

            var now = _utcNow().ToUniversalTime();
            // Value under test in the cancelled session, recorded in history and, if restore is
            // not confirmed, as FailedValue.
            var attemptedValue = state.ValidatedValue + state.Quantum;
            var history = state.History;
            // A history record is added only when a session existed: Cancelled if restore was
            // confirmed, Failed if not.
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                history = state.History.Append(new PerformanceLabGpuProgressionStepRecord(
                    attemptedValue,
                    sessionId,
                    restoreConfirmed
                        ? PerformanceLabGpuProgressionStepOutcome.Cancelled
                        : PerformanceLabGpuProgressionStepOutcome.Failed,
                    cancelResult.Reason,
                    now)).ToArray();
            }

            // A confirmed restore gives Cancelled, which PersistAndReport reports as success. An
            // unconfirmed one gives StoppedOnFailure with a reason that begins with the prefix
            // checked above.
            var cancelled = restoreConfirmed
                ? state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.Cancelled,
                    Reason = "Annulation volontaire ; restore exact confirme.",
                    Error = null,
                    CurrentSessionId = null,
                    History = history,
                }
                : state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                    Reason = $"Annulation volontaire demandee mais restore non confirme : {cancelResult.Reason}",
                    Error = cancelResult.Error,
                    CurrentSessionId = null,
                    FailedValue = attemptedValue,
                    History = history,
                };
            // The value reported is the last validated one, not the value that was being tested.
            return PersistAndReport(new PerformanceLabGpuProgressionAttempt(cancelled, state.ValidatedValue));
        }
    }

    /// <summary>
    /// Read-only lookup that returns null for a blank id, an unknown id or a store that is not
    /// Valid.
    /// </summary>
    public PerformanceLabGpuProgressionResult? GetProgression(string progressionId)
    {
        if (string.IsNullOrWhiteSpace(progressionId)) return null;
        lock (_sync)
        {
            var state = FindProgression(progressionId);
            return state is null ? null : FromState(state, state.Reason);
        }
    }
    /// <summary>
    /// Lists the progressions this process can still poll.
    /// </summary>
    public IReadOnlyList<string> GetActiveProgressionIds()
    {
        lock (_sync)
        {
            // Without an in-memory policy no id can qualify, so the store is not read.
            if (_activePolicies.Count == 0) return Array.Empty<string>();
            var load = _store.Load();
            // A store that is not Valid yields an empty list, even when policies are present.
            if (load.Status != PerformanceLabGpuProgressionStoreStatus.Valid) return Array.Empty<string>();
            var liveIds = new List<string>();
            // An id counts only if it has a policy here and its stored state is Running with a
            // current session.
            foreach (var progressionId in _activePolicies.Keys)
            {
                var progression = load.Progressions.FirstOrDefault(p =>
                    string.Equals(p.Id, progressionId, StringComparison.OrdinalIgnoreCase));
                if (progression is not null
                    && progression.Status == PerformanceLabGpuProgressionStatus.Running
                    && !string.IsNullOrWhiteSpace(progression.CurrentSessionId))
                    liveIds.Add(progressionId);
            }
            return liveIds;
        }
    }
    /// <summary>
    /// Closes every progression stored as Running, since no in-memory policy exists for them after
    /// a restart, and none is ever resumed.
    /// </summary>
    public void ReconcileAfterRestart()
    {
        lock (_sync)
        {
            var load = _store.Load();
            // Any store status other than Valid leaves all progressions untouched.
            if (load.Status != PerformanceLabGpuProgressionStoreStatus.Valid)
            {
                return;
            }

            // The Running states are collected before any change so that the rewrite below can
            // split the list into running and non-running states.
            var runningProgressions = load.Progressions.Where(p => p.Status == PerformanceLabGpuProgressionStatus.Running).ToList();
            if (runningProgressions.Count == 0)
            {
                return;
            }

            // If the lab store is not Valid, each running progression is handled as if its session
            // were missing.
            var lab = _lab.Load();
            var now = _utcNow().ToUniversalTime();
            var reconciled = new List<PerformanceLabGpuProgressionState>();
            foreach (var progression in runningProgressions)
            {
                // Sessions are looked up by CurrentSessionId without regard to case; a blank id
                // yields no session.
                var session = lab.Status == PerformanceLabStoreStatus.Valid && !string.IsNullOrWhiteSpace(progression.CurrentSessionId)
                    ? lab.Sessions.FirstOrDefault(candidate => string.Equals(candidate.Id, progression.CurrentSessionId, StringComparison.OrdinalIgnoreCase))
                    : null;

                // Same derivation as in PollProgression: last validated value plus one quantum.
                var attemptedValue = progression.ValidatedValue + progression.Quantum;
                reconciled.Add(ReconcileOne(progression, session, attemptedValue, now));
            }

            // Non-running states are kept as they are and the reconciled ones are appended, so
            // they move to the end of the saved list.
            var remaining = load.Progressions.Where(p => p.Status != PerformanceLabGpuProgressionStatus.Running)
                .Concat(reconciled)
                .ToArray();
            _store.Save(remaining);
        }
    }

    /// <summary>
    /// Maps one interrupted Running progression to a terminal state, depending on whether its
    /// session exists and whether it reached CandidateVerified.
    /// </summary>
    private static PerformanceLabGpuProgressionState ReconcileOne(
        PerformanceLabGpuProgressionState progression,
        PerformanceLabValidationSession? session,
        double attemptedValue,
        DateTime now)
    {
        // Used only in the history record when no session was found; a missing id is written as an
        // empty string.
        var sessionId = progression.CurrentSessionId ?? string.Empty;
        // No session: the step under test is recorded as Failed and becomes FailedValue.
        if (session is null)
        {
            return progression with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                Reason = "Progression GPU interrompue par redemarrage Service ; session sous-jacente introuvable.",
                Error = null,
                CurrentSessionId = null,
                FailedValue = attemptedValue,
                History = progression.History.Append(new PerformanceLabGpuProgressionStepRecord(
                    attemptedValue,
                    sessionId,
                    PerformanceLabGpuProgressionStepOutcome.Failed,
                    "Session introuvable apres redemarrage Service.",
                    now)).ToArray(),
            };
        }

        // Si la session sous-jacente est arrivee a CandidateVerified juste avant l'arret, le palier
        // est acquis. En revanche aucun palier suivant n'est tente apres redemarrage :
        // la prochaine progression est un nouveau Start explicite.
        if (session.Stage == PerformanceLabValidationStage.CandidateVerified)
        {
            // The attempted value becomes ValidatedValue, but the status is Cancelled rather than
            // Running or StoppedAtBound, so nothing continues.
            return progression with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabGpuProgressionStatus.Cancelled,
                ValidatedValue = attemptedValue,
                Reason = "Progression GPU interrompue par redemarrage Service ; le dernier palier etait deja verifie et restaure exactement avant l'arret. Reprise automatique refusee.",
                Error = null,
                CurrentSessionId = null,
                History = progression.History.Append(new PerformanceLabGpuProgressionStepRecord(
                    attemptedValue,
                    session.Id,
                    PerformanceLabGpuProgressionStepOutcome.Verified,
                    "Verifie avant redemarrage ; recupere par reconciliation V1E.",
                    now)).ToArray(),
            };
        }

        // Any non-verified stage: mark StoppedOnFailure, never resume this value automatically.
        return progression with
        {
            UpdatedAtUtc = now,
            Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
            Reason =
                "Progression GPU interrompue par redemarrage Service ; " +
                $"session sous-jacente cloturee en '{session.Stage}' par " +
                "la recuperation V1E. Reprise automatique refusee ; palier considere non valide.",
            Error = session.Error,
            CurrentSessionId = null,
            FailedValue = attemptedValue,
            History = progression.History.Append(new PerformanceLabGpuProgressionStepRecord(
                attemptedValue,
                session.Id,
                PerformanceLabGpuProgressionStepOutcome.RecoveryRequired,
                session.Reason,
                now)).ToArray(),
        };
    }

    /// <summary>
    /// Applies one target value through a newly prepared candidate session. It returns a Running
    /// state only if the session is in Testing with a recorded hardware write and apply time;
    /// otherwise it returns StoppedOnFailure with FailedValue set to the target.
    /// </summary>
    private PerformanceLabGpuProgressionAttempt TryAttemptStep(
        PerformanceLabGpuProgressionState state,
        double targetValue,
        PerformanceLabSustainedValidationPolicy policy,
        DateTime now)
    {
        // The tuning carries only the one control at targetValue; other controls are not part of
        // the candidate.
        var tuning = PerformanceLabCandidatePlanner.BuildSingleControlTuning(state.Control, targetValue);
        // Each step is prepared against the original baseline session, never against the previous
        // step's session, so steps do not build on one another.
        var prepared = _lab.PrepareExplicitCandidate(state.BaselineSessionId, tuning, "performance-lab-gpu-progression-engine");
        if (!prepared.Success || prepared.Session is null)
        {
            return new PerformanceLabGpuProgressionAttempt(
                state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                    Reason = $"Progression GPU arretee : {prepared.Reason}",
                    Error = prepared.Error,
                    CurrentSessionId = null,
                    FailedValue = targetValue,
                },
                targetValue);
        }

        // The start result is trusted only if all four conditions below hold; a success flag alone
        // is not enough.
        var start = _lab.StartExplicitCandidateValidation(prepared.Session.Id);
        // Failures here do not append a history record; the rejected target appears only as
        // FailedValue.
        if (!start.Success || start.Session is null
            || start.Session.Stage != PerformanceLabValidationStage.Testing
            || !start.Session.HardwareWriteOccurred
            || start.Session.AppliedAtUtc is null)
        {
            return new PerformanceLabGpuProgressionAttempt(
                state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabGpuProgressionStatus.StoppedOnFailure,
                    Reason = $"Progression GPU arretee : {start.Session?.Reason ?? start.Reason}",
                    Error = start.Error,
                    CurrentSessionId = null,
                    FailedValue = targetValue,
                },
                targetValue);
        }

        // The policy is registered only after a confirmed start, so a step that failed to start
        // never appears in GetActiveProgressionIds.
        _activePolicies[state.Id] = policy;

        // CurrentSessionId now points at the session that PollProgression will poll;
        // ValidatedValue is left as the caller set it.
        return new PerformanceLabGpuProgressionAttempt(
            state with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabGpuProgressionStatus.Running,
                Reason = $"Palier applique ; validation soutenue active.",
                Error = null,
                CurrentSessionId = start.Session.Id,
            },
            targetValue);
    }

    /// <summary>
    /// Writes the state into the store by replacing the entry with the same id, then converts it
    /// into a result. A store or save failure returns Success false without writing.
    /// </summary>
    private PerformanceLabGpuProgressionResult PersistAndReport(PerformanceLabGpuProgressionAttempt attempt)
    {
        // The store is loaded again on each write, so changes made since the state was read are
        // kept for all other progressions.
        var existing = _store.Load();
        if (existing.Status == PerformanceLabGpuProgressionStoreStatus.Invalid)
        {
            return new PerformanceLabGpuProgressionResult(
                Success: false,
                Status: attempt.State.Status,
                ProgressionId: attempt.State.Id,
                ValidatedValue: attempt.State.ValidatedValue,
                AttemptedValue: attempt.RelevantValue,
                MinimumSoftwareValue: attempt.State.MinimumSoftwareValue,
                MaximumSoftwareValue: attempt.State.MaximumSoftwareValue,
                Quantum: attempt.State.Quantum,
                Reason: "Magasin de progression GPU indisponible pour la persistance.",
                Error: existing.Warning);
        }

        // The old entry is removed and the new state appended, so an updated progression moves to
        // the end of the list.
        var progressions = existing.Progressions
            .Where(p => !string.Equals(p.Id, attempt.State.Id, StringComparison.OrdinalIgnoreCase))
            .Append(attempt.State)
            .ToArray();
        var saveResult = _store.Save(progressions);
        if (!saveResult.Success)
        {
            return new PerformanceLabGpuProgressionResult(
                Success: false,
                Status: attempt.State.Status,
                ProgressionId: attempt.State.Id,
                ValidatedValue: attempt.State.ValidatedValue,
                AttemptedValue: attempt.RelevantValue,
                MinimumSoftwareValue: attempt.State.MinimumSoftwareValue,
                MaximumSoftwareValue: attempt.State.MaximumSoftwareValue,
                Quantum: attempt.State.Quantum,
                Reason: "Persistance de la progression GPU impossible.",
                Error: saveResult.Error);
        }

        // Running, StoppedAtBound and Cancelled count as success; StoppedOnFailure does not, even
        // though it was stored correctly.
        var status = attempt.State.Status;
        var success = status is PerformanceLabGpuProgressionStatus.Running
            or PerformanceLabGpuProgressionStatus.StoppedAtBound
            or PerformanceLabGpuProgressionStatus.Cancelled;

        return new PerformanceLabGpuProgressionResult(
            Success: success,
            Status: attempt.State.Status,
            ProgressionId: attempt.State.Id,
            ValidatedValue: attempt.State.ValidatedValue,
            AttemptedValue: attempt.RelevantValue,
            MinimumSoftwareValue: attempt.State.MinimumSoftwareValue,
            MaximumSoftwareValue: attempt.State.MaximumSoftwareValue,
            Quantum: attempt.State.Quantum,
            Reason: attempt.State.Reason,
            Error: attempt.State.Error);
    }

    /// <summary>
    /// Returns null when the store is not Valid, so callers cannot tell a missing progression from
    /// an unreadable store.
    /// </summary>
    private PerformanceLabGpuProgressionState? FindProgression(string progressionId)
    {
        var load = _store.Load();
        // Ids are compared without regard to case.
        return load.Status != PerformanceLabGpuProgressionStoreStatus.Valid
            ? null
            : load.Progressions.FirstOrDefault(progression =>
                string.Equals(progression.Id, progressionId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Identity comparison: the control must be equal and the four text fields match without regard
    /// to case.
    /// </summary>
    private static bool SameIdentity(
        PerformanceLabGpuProgressionState progression,
        string hardwareFingerprint,
        string capabilityFingerprint,
        string providerName,
        string deviceId,
        PerformanceLabCandidateControl control)
    {
        return progression.Control == control
            && string.Equals(progression.CreatedForHardwareFingerprint, hardwareFingerprint, StringComparison.OrdinalIgnoreCase)
            && string.Equals(progression.CreatedForCapabilityFingerprint, capabilityFingerprint, StringComparison.OrdinalIgnoreCase)
            && string.Equals(progression.ProviderName, providerName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(progression.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a result from a stored state. AttemptedValue is ValidatedValue + Quantum only while
    /// Running and null otherwise; the success rule is the same as in PersistAndReport.
    /// </summary>
    private static PerformanceLabGpuProgressionResult FromState(PerformanceLabGpuProgressionState state, string? reason)
    {
        var success = state.Status is PerformanceLabGpuProgressionStatus.Running
            or PerformanceLabGpuProgressionStatus.StoppedAtBound
            or PerformanceLabGpuProgressionStatus.Cancelled;
        return new PerformanceLabGpuProgressionResult(
            Success: success,
            Status: state.Status,
            ProgressionId: state.Id,
            ValidatedValue: state.ValidatedValue,
            AttemptedValue: state.Status == PerformanceLabGpuProgressionStatus.Running
                ? state.ValidatedValue + state.Quantum
                : null,
            MinimumSoftwareValue: state.MinimumSoftwareValue,
            MaximumSoftwareValue: state.MaximumSoftwareValue,
            Quantum: state.Quantum,
            Reason: reason,
            Error: state.Error);
    }

    /// <summary>
    /// Result for a request that changed nothing: it reports StoppedOnFailure with Success false
    /// and no values, and it carries the progression id only when the caller gives one.
    /// </summary>
    private static PerformanceLabGpuProgressionResult Refused(string reason, string? error = null, string? progressionId = null)
    {
        return new PerformanceLabGpuProgressionResult(
            Success: false,
            Status: PerformanceLabGpuProgressionStatus.StoppedOnFailure,
            ProgressionId: progressionId,
            ValidatedValue: null,
            AttemptedValue: null,
            MinimumSoftwareValue: null,
            MaximumSoftwareValue: null,
            Quantum: null,
            Reason: reason,
            Error: error);
    }

    /// <summary>
    /// Failed preview result with every plan field null and a required sample count of 0.
    /// </summary>
    private static PerformanceLabGpuProgressionPreview PreviewFailure(string reason, string? error = null)
    {
        return new PerformanceLabGpuProgressionPreview(
            Success: false,
            BaselineSessionId: null,
            Control: null,
            BaselineValue: null,
            Quantum: null,
            MinimumSoftwareValue: null,
            MaximumSoftwareValue: null,
            MinimumObservationDuration: null,
            RequiredSampleCount: 0,
            ChallengeId: null,
            ConfirmationText: null,
            Reason: reason,
            Error: error);
    }

    /// <summary>
    /// Texte de confirmation exact du défi, consommé au Start.
    /// </summary>
    private static string BuildConfirmationText(
        PerformanceLabCandidateControl control,
        double baseline,
        double quantum,
        TimeSpan duration,
        string challengeId)
    {
        // Any control outside these six throws, so a preview for it fails with an exception
        // instead of a failed result.
        var controlToken = control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => "CORE",
            PerformanceLabCandidateControl.GpuMemoryClockOffset => "MEM",
            PerformanceLabCandidateControl.PowerLimit => "POWER",
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
            _ => throw new ArgumentOutOfRangeException(nameof(control)),
        };
        // The invariant culture and the "0.########" format give a stable text: 0.5 prints as
        // "0.5" and 15.0 as "15". The slice needs a challenge id of at least eight characters.
        return string.Format(
            CultureInfo.InvariantCulture,
            "PROGRESSION-{0}-{1:0.########}-{2:0.########}-{3:0.###}S-{4}",
            controlToken,
            baseline,
            quantum,
            duration.TotalSeconds,
            challengeId[..8].ToUpperInvariant());
    }

    /// <summary>
    /// Bitwise equality: NaN matches a NaN with the same bits, while 0.0 and -0.0 are different.
    /// </summary>
    private static bool Same(double left, double right) => BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    /// <summary>
    /// Everything Start needs from the preview, including the policy, so that Start does not depend
    /// on a second policy computation.
    /// </summary>
    private sealed record PendingProgressionChallenge(
        string ChallengeId,
        string ConfirmationText,
        string BaselineSessionId,
        string ProfileId,
        string HardwareFingerprint,
        string CapabilityFingerprint,
        string ProviderName,
        string DeviceId,
        PerformanceLabCandidateControl Control,
        double BaselineValue,
        double Quantum,
        double MinimumSoftwareValue,
        double MaximumSoftwareValue,
        PerformanceLabSustainedValidationPolicy Policy,
        TimeSpan MinimumObservationDuration);

    /// <summary>
    /// A state together with the value to report as AttemptedValue: the target of a step, or the
    /// last validated value after a cancel.
    /// </summary>
    private sealed record PerformanceLabGpuProgressionAttempt(
        PerformanceLabGpuProgressionState State,
        double RelevantValue);
}
