/*
 * Runs an automated, step-by-step search for the highest stable value of each GPU and CPU tuning
 * control above a BaselineVerified session, and every hardware write goes through the lab
 * validation service. Preview builds a plan and stores a one-shot challenge. Start consumes that
 * challenge and applies the first search step. Each Poll judges the current step through a
 * sustained-validation coordinator and then moves the search forward, or launches and resolves a
 * final sustained validation of the values kept in one category. Cancel, Promote and
 * ReconcileAfterRestart end or recover a calibration. Each transition is rewritten to the
 * calibration store, but validation policies live only in memory, and one lock serializes every
 * entry point.
 */
using System.Globalization;
using System.Text;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab.LoadGenerator;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Calibration automatisée PerformanceLab. Repart des commandes et du contrat existants
/// (<see cref="PerformanceLabValidationService"/>, <see cref="PerformanceLabSustainedValidationCoordinator"/>) ; il
/// ne calcule ni écrit aucun paramètre hardware directement. Recherche coarse-to-fine par contrôle candidat fourni
/// par le provider actuel, affinée au quantum vérifié. Finit par une validation finale soutenue réelle de la
/// combinaison retenue dans une seule catégorie (GPU ou CPU) ; la promotion finale demeure manuelle via
/// <see cref="PerformanceLabValidationService.PromoteVerifiedCandidate"/>.
/// </summary>
public sealed class PerformanceLabAutoCalibrationEngine
{
    /// <summary>
    /// StartCore stamps this string on every new state. ExcludePreviouslyProviderRejectedControls
    /// only trusts ProviderRejected outcomes whose stored version matches it exactly (ordinal
    /// compare), so any change to the value stops every earlier rejection from excluding a control.
    /// </summary>
    public const string CurrentAlgorithmVersion = "2026.09.19-floor-and-memory-doubling";

    /// <summary>
    /// Plafond d'un seul saut de recherche pour l'offset core GPU.
    /// </summary>
    private const double CoreMaximumSingleStepMhz = 25d;

    /// <summary>
    /// Plafond d'un seul saut de recherche pour l'offset mémoire GPU.
    /// </summary>
    private const double MemoryMaximumSingleStepMhz = 125d;

    /// <summary>
    /// ReconcileAfterRestart uses this reason for every Running calibration whose step session is
    /// missing, still Testing, or ended in any stage other than CandidateVerified.
    /// </summary>
    private const string CandidateInterruptedDuringValidationReason =
        "Calibration interrompue pendant la validation d'un reglage. Les reglages stock ont ete restaures. " +
        "Une nouvelle calibration doit etre lancee manuellement.";

    /// <summary>
    /// This order fixes the plan order built by Preview, the order in which controls are searched,
    /// and the order RetainedControlsInOrder returns, so the last kept control in this list is the
    /// first one dropped when a final validation fails. IsCpuControl does not treat PowerLimit as
    /// CPU, so PowerLimit falls in the GPU category.
    /// </summary>
    private static readonly PerformanceLabCandidateControl[] ControlOrder =
    [
        PerformanceLabCandidateControl.GpuCoreClockOffset,
        PerformanceLabCandidateControl.GpuMemoryClockOffset,
        PerformanceLabCandidateControl.PowerLimit,
        PerformanceLabCandidateControl.CpuPackagePowerTracking,
        PerformanceLabCandidateControl.CpuThermalDesignCurrent,
        PerformanceLabCandidateControl.CpuElectricalDesignCurrent,
    ];

    private readonly PerformanceLabValidationService _lab;
    private readonly IPerformanceLabTelemetrySource _telemetry;
    private readonly IPerformanceLabStabilitySource _stability;
    private readonly PerformanceLabAutoCalibrationStore _store;
    /// <summary>
    /// Maps a minimum observation duration to a sustained-validation policy. It is called for both
    /// durations in Preview, again before every search step, and before every final-validation
    /// attempt; a failure there ends that path.
    /// </summary>
    private readonly Func<TimeSpan, PerformanceLabSustainedValidationPolicyResult> _previewPolicy;
    /// <summary>
    /// Injectable clock; every caller converts the result with ToUniversalTime before storing it.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly IGpuLoadGenerator _gpuLoadGenerator;
    /// <summary>
    /// Receives one single-line diagnostic per Poll that reaches the coordinator.
    /// </summary>
    private readonly Action<string>? _onDiagnostic;
    /// <summary>
    /// Guards the pending challenge, the active policies and each load-modify-save cycle on the
    /// calibration store, so two entry points never interleave their writes.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// A policy is added only once a step or final validation is live in the Testing stage. It is
    /// removed when Poll gets a non-Running verdict or when Cancel runs. It is never persisted, so
    /// after a restart Poll refuses to continue and recovery takes over.
    /// </summary>
    private readonly Dictionary<string, PerformanceLabSustainedValidationPolicy> _activePolicies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// At most one challenge exists at a time. Each Preview clears it first, and Start clears it
    /// only after both the id and the confirmation text match.
    /// </summary>
    private PendingCalibrationChallenge? _pendingCalibration;

    public PerformanceLabAutoCalibrationEngine(
        PerformanceLabValidationService lab,
        IPerformanceLabTelemetrySource telemetry,
        IPerformanceLabStabilitySource stability,
        PerformanceLabAutoCalibrationStore store,
        Func<TimeSpan, PerformanceLabSustainedValidationPolicyResult> previewPolicy,
        Func<DateTime>? utcNow = null,
        IGpuLoadGenerator? gpuLoadGenerator = null,
        Action<string>? onDiagnostic = null)
    {
        // Falls back to the null generator so every later generator call can be made without a
        // null check.
        _gpuLoadGenerator = gpuLoadGenerator ?? NullGpuLoadGenerator.Instance;
        _onDiagnostic = onDiagnostic;
        _lab = lab ?? throw new ArgumentNullException(nameof(lab));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _stability = stability ?? throw new ArgumentNullException(nameof(stability));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _previewPolicy = previewPolicy ?? throw new ArgumentNullException(nameof(previewPolicy));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Arrête le générateur GPU si la calibration n'est plus en cours.
    /// </summary>
    private PerformanceLabAutoCalibrationResult FinalizeGeneratorState(PerformanceLabAutoCalibrationResult result)
    {
        // Any status other than Running, refusals included, stops the generator.
        if (result.Status != PerformanceLabAutoCalibrationStatus.Running)
        {
            _gpuLoadGenerator.Stop();
        }

        // GeneratorActive and GeneratorStatusReason are read after the possible stop, so they
        // describe the generator as it is left.
        return result with
        {
            GeneratorActive = _gpuLoadGenerator.IsRunning,
            GeneratorStatusReason = _gpuLoadGenerator.StatusReason
        };
    }

    /// <summary>
    /// Builds the one-line text passed to _onDiagnostic. It joins calibration and session ids, the
    /// phase, the control and target, timing, generator state and the coordinator inputs that
    /// decide a restore, then appends per-sample GPU load details when the coordinator reported
    /// any.
    /// </summary>
    private string BuildPollDiagnostic(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabSustainedValidationProgress progress)
    {
        // Shows "--" when the index is outside the plan, for example after the search has run past
        // the last control and final validation is in progress.
        var controlName = state.CurrentControlIndex >= 0 && state.CurrentControlIndex < state.Plan.Count
            ? state.Plan[state.CurrentControlIndex].Control.ToString()
            : "--";
        var generatorDiagnostics = _gpuLoadGenerator.GetDiagnostics();
        var builder = new StringBuilder()
            .Append("PerformanceLab poll : ")
            .Append("Calibration=").Append(state.Id)
            .Append(" Session=").Append(progress.SessionId)
            .Append(" Phase=").Append(state.InFinalValidation ? "FinalValidation" : "Search")
            .Append(" Control=").Append(controlName)
            .Append(" TargetValue=").Append(state.CurrentTargetValue?.ToString("0.###") ?? "--")
            .Append(" AppliedAtUtc=").Append(progress.AppliedAtUtc.ToString("O"))
            .Append(" ObservedAtUtc=").Append(progress.ObservedAtUtc.ToString("O"))
            .Append(" Elapsed=").Append(progress.Elapsed.TotalSeconds.ToString("0.0")).Append('s')
            .Append(" GeneratorIsActive=").Append(_gpuLoadGenerator.IsActive)
            .Append(" GeneratorIsRunning=").Append(_gpuLoadGenerator.IsRunning)
            .Append(" GeneratorStage=").Append(generatorDiagnostics.Stage)
            .Append(" | mustRestoreNow inputs: TelemetrySuccess=").Append(progress.TelemetrySuccess)
            .Append(" StabilityEvidenceAvailable=").Append(progress.StabilityEvidenceAvailable)
            .Append(" StabilityFailureObserved=").Append(progress.StabilityFailureObserved)
            .Append(" CriticalAlertCount=").Append(progress.CriticalAlertCount)
            .Append(" FinalEvidenceAvailable=").Append(progress.FinalEvidenceAvailable)
            .Append(" | Status=").Append(progress.Status)
            .Append(" Reason=").Append(progress.Reason)
            .Append(" Error=").Append(progress.Error ?? "--");

        var gpuLoad = progress.GpuLoad;
        if (gpuLoad is not null)
        {
            builder
                .Append(" | GpuLoad ReasonCode=").Append(gpuLoad.ReasonCode)
                .Append(" Passed=").Append(gpuLoad.Passed)
                .Append(" CurrentPercent=").Append(gpuLoad.CurrentPercent?.ToString("0.#") ?? "--")
                .Append(" UsefulSamples=").Append(gpuLoad.UsefulSamples).Append('/').Append(gpuLoad.RequiredSamples)
                .Append(" CoveredSeconds=").Append(gpuLoad.CoveredSeconds.ToString("0.0")).Append('/').Append(gpuLoad.RequiredSeconds.ToString("0.0"))
                .Append(" SpanSeconds=").Append(gpuLoad.SpanSeconds.ToString("0.0")).Append('/').Append(gpuLoad.RequiredSpanSeconds.ToString("0.0"))
                .Append(" StalenessSeconds=").Append(gpuLoad.StalenessSeconds?.ToString("0.0") ?? "--");
            var samples = gpuLoad.Samples;
            if (samples is not null && samples.Count > 0)
            {
                builder.Append(" | Samples=[");
                for (var index = 0; index < samples.Count; index++)
                {
                    var sample = samples[index];
                    // A busy sample counts as "ok" when it was included in coverage or is the
                    // first sample. A busy sample left out of coverage is marked as a gap or
                    // cadence overrun, and a sample that is not busy gets the below-load label.
                    var outcome = sample.IsBusy
                        ? sample.IncludedInCoverage || index == 0 ? "ok" : "gap-or-cadence-exceeded"
                        : "load-below-70pct";
                    if (index > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(sample.TimestampUtc.ToString("HH:mm:ss.fff"))
                        .Append(":load=")
                        .Append(sample.GpuLoadPercent?.ToString("0.#") ?? "--")
                        .Append(':')
                        .Append(outcome);
                }

                builder.Append(']');
            }
        }
        else
        {
            // The coordinator reports no GPU load block for controls that do not need GPU load,
            // such as the CPU controls.
            builder.Append(" | GpuLoad=not-required-for-this-candidate");
        }

        return builder.ToString();
    }

    /// <summary>Aperçu côté UI seulement ; aucune écriture hardware. Borne droite provider et ordre partagés avec <see cref="Start"/>.</summary>
    public PerformanceLabAutoCalibrationPreview Preview(
        string baselineSessionId,
        TimeSpan searchStepMinimumObservationDuration,
        TimeSpan finalValidationMinimumObservationDuration)
    {
        // Both checks run before the lock, so invalid input leaves any existing pending challenge
        // in place.
        if (string.IsNullOrWhiteSpace(baselineSessionId))
        {
            return PreviewFailure("Identifiant BaselineVerified obligatoire.");
        }

        // Example: a 60 s search step with a 30 s final validation is refused; 60 s and 60 s is
        // accepted.
        if (finalValidationMinimumObservationDuration < searchStepMinimumObservationDuration)
        {
            return PreviewFailure("La validation finale soutenue doit durer au moins autant que chaque palier de recherche.");
        }

        lock (_sync)
        {
            // Toute preview abandonne le challenge precedent devenu caduc.
            _pendingCalibration = null;

            // Both durations must yield a policy even though none is kept here. This catches early
            // a runtime cadence that cannot be measured, instead of failing after the first write.
            var searchPolicy = _previewPolicy(searchStepMinimumObservationDuration);
            if (!searchPolicy.Success || searchPolicy.Policy is null)
            {
                return PreviewFailure(searchPolicy.Reason, searchPolicy.Error);
            }

            var finalPolicy = _previewPolicy(finalValidationMinimumObservationDuration);
            if (!finalPolicy.Success || finalPolicy.Policy is null)
            {
                return PreviewFailure(finalPolicy.Reason, finalPolicy.Error);
            }

            // The provider plan only aborts the preview when it failed with no rejection list. A
            // failed plan that still lists rejections goes on, so each control can show its own
            // rejection reason.
            var planResult = _lab.PlanInitialCandidates(baselineSessionId);
            if (!planResult.Success && planResult.Rejections.Count == 0)
            {
                return PreviewFailure(planResult.Reason, planResult.Error);
            }

            // The baseline's stage is checked again against the lab store, because the planning
            // call does not return it.
            var load = _lab.Load();
            if (load.Status != PerformanceLabStoreStatus.Valid)
            {
                return PreviewFailure("Magasin Performance Lab indisponible.", load.Warning);
            }

            var baseline = load.Sessions.FirstOrDefault(session =>
                string.Equals(session.Id, baselineSessionId, StringComparison.OrdinalIgnoreCase));
            if (baseline is null || baseline.Stage != PerformanceLabValidationStage.BaselineVerified)
            {
                return PreviewFailure("La baseline n'est plus BaselineVerified.");
            }

            var controls = new List<PerformanceLabAutoCalibrationControlPlan>();
            // One plan entry is produced per control in ControlOrder, available or not, so the
            // plan always holds all six controls in a fixed order. FinalizeControlResult and
            // StartCore rely on that.
            foreach (var control in ControlOrder)
            {
                var candidate = planResult.Candidates.FirstOrDefault(value => value.Control == control);
                if (candidate is not null)
                {
                    controls.Add(new PerformanceLabAutoCalibrationControlPlan(
                        control,
                        true,
                        candidate.BaselineValue,
                        candidate.SoftwareQuantum,
                        candidate.MinimumSoftwareValue,
                        EffectiveMaximumSoftwareValue(control, candidate.BaselineValue, candidate.MaximumSoftwareValue),
                        "Candidat provider quantifie disponible (recherche coarse-to-fine, aucun palier fixe)."));
                }
                else
                {
                    // Rejection messages are matched to a control by a case-insensitive prefix on
                    // the control's enum name, and the first match wins.
                    var rejection = planResult.Rejections.FirstOrDefault(value =>
                        value.StartsWith(control.ToString(), StringComparison.OrdinalIgnoreCase))
                        ?? "Aucun candidat quantifie disponible pour ce controle.";
                    controls.Add(new PerformanceLabAutoCalibrationControlPlan(
                        control, false, null, null, null, null, rejection));
                }
            }

            // Controls proven ProviderRejected by an earlier calibration with the same hardware
            // and capability fingerprints and the same algorithm version are marked unavailable
            // before the availability check below.
            var finalPlan = ExcludePreviouslyProviderRejectedControls(
                controls,
                baseline.CreatedForHardwareFingerprint,
                baseline.CreatedForCapabilityFingerprint);

            if (finalPlan.All(control => !control.Available))
            {
                return PreviewFailure(
                    "Aucun controle n'est calibrable automatiquement sur ce materiel (aucun quantum/bornes verifie " +
                    "par le provider courant, ou deja disprouve par une calibration precedente sur cette identite).");
            }

            // The "N" format gives 32 hex characters with no dashes; BuildConfirmationText embeds
            // the first eight of them in upper case.
            var challengeId = Guid.NewGuid().ToString("N");
            var confirmationText = BuildConfirmationText(
                finalPlan,
                searchStepMinimumObservationDuration,
                finalValidationMinimumObservationDuration,
                challengeId);

            // The challenge snapshots the plan, fingerprints, profile and both durations. Start
            // builds the calibration from this snapshot and only re-queries the provider to check
            // that nothing drifted.
            _pendingCalibration = new PendingCalibrationChallenge(
                challengeId,
                confirmationText,
                baselineSessionId,
                baseline.ProfileId,
                baseline.CreatedForHardwareFingerprint,
                baseline.CreatedForCapabilityFingerprint,
                finalPlan,
                searchStepMinimumObservationDuration,
                finalValidationMinimumObservationDuration);

            return new PerformanceLabAutoCalibrationPreview(
                true,
                baselineSessionId,
                finalPlan,
                searchStepMinimumObservationDuration,
                finalValidationMinimumObservationDuration,
                challengeId,
                confirmationText,
                "Preview calibration automatique prete (recherche coarse-to-fine + validation finale soutenue). Aucune ecriture n'a ete effectuee.",
                null);
        }
    }

    /// <summary>Seule entrée avec écriture réelle, après challenge préalable.</summary>
    public PerformanceLabAutoCalibrationResult Start(string? challengeId, string? confirmationText)
    {
        // The core result always passes through FinalizeGeneratorState, so a refused or
        // already-ended start also stops the generator.
        var result = StartCore(challengeId, confirmationText);
        return FinalizeGeneratorState(result);
    }

    private PerformanceLabAutoCalibrationResult StartCore(string? challengeId, string? confirmationText)
    {
        lock (_sync)
        {
            // The challenge id is trimmed and then compared ordinally, so case differences are
            // refused.
            if (_pendingCalibration is null
                || string.IsNullOrWhiteSpace(challengeId)
                || !string.Equals(challengeId.Trim(), _pendingCalibration.ChallengeId, StringComparison.Ordinal))
            {
                return Refused("Challenge de calibration automatique absent, inconnu ou remplace.");
            }

            var pending = _pendingCalibration;
            // On a wrong confirmation the pending challenge is kept, so the caller can retry with
            // the exact text without a new preview.
            if (!string.Equals(confirmationText?.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
            {
                return Refused("Confirmation exacte absente. Aucun write demande.");
            }

            // The challenge is consumed before re-planning, so it is single-use even when the
            // drift check below refuses.
            _pendingCalibration = null;
            var plan = _lab.PlanInitialCandidates(pending.BaselineSessionId);
            // Every control that was available at preview must still have a provider candidate
            // whose baseline, quantum, minimum and effective maximum are bit-identical to the
            // snapshot; otherwise no write happens. Controls that were unavailable are not
            // rechecked.
            foreach (var controlPlan in pending.Plan.Where(value => value.Available))
            {
                var candidate = plan.Candidates.FirstOrDefault(value => value.Control == controlPlan.Control);
                if (candidate is null
                    || controlPlan.BaselineValue is not { } baselineValue
                    || controlPlan.Quantum is not { } quantum
                    || controlPlan.MinimumSoftwareValue is not { } minimumValue
                    || controlPlan.MaximumSoftwareValue is not { } maximumValue
                    || !Same(candidate.BaselineValue, baselineValue)
                    || !Same(candidate.SoftwareQuantum, quantum)
                    || !Same(candidate.MinimumSoftwareValue, minimumValue)
                    || !Same(
                        EffectiveMaximumSoftwareValue(
                            controlPlan.Control,
                            candidate.BaselineValue,
                            candidate.MaximumSoftwareValue),
                        maximumValue))
                {
                    return Refused("Le plan a change depuis la preview. Nouvelle preview obligatoire.", plan.Error);
                }
            }

            // The state starts Running with no session. AlgorithmVersion ties its later
            // ProviderRejected results to this algorithm's exclusion rule.
            var now = _utcNow().ToUniversalTime();
            var state = new PerformanceLabAutoCalibrationState(
                Guid.NewGuid().ToString("N"),
                pending.ProfileId,
                pending.HardwareFingerprint,
                pending.CapabilityFingerprint,
                pending.BaselineSessionId,
                pending.Plan,
                pending.SearchStepMinimumObservationDuration,
                pending.FinalValidationMinimumObservationDuration,
                now,
                now,
                PerformanceLabAutoCalibrationStatus.Running,
                0,
                "Calibration automatique demarree.",
                null)
            {
                AlgorithmVersion = CurrentAlgorithmVersion,
            };
            // AdvanceToNextAvailableControl can already prepare and write the first step, or run
            // through several controls that are refused before any write. The state it returns is
            // persisted here.
            return PersistAndReport(AdvanceToNextAvailableControl(state, now));
        }
    }

    /// <summary>
    /// Example: core baseline 0 with provider max 300 gives an effective max of 200; memory
    /// baseline 0 with provider max 800 keeps 800, because the provider bound is lower than
    /// baseline + 1000. Every other control uses the provider bound unchanged.
    /// </summary>
    private static double EffectiveMaximumSoftwareValue(
        PerformanceLabCandidateControl control,
        double baselineValue,
        double providerMaximum)
    {
        // Offsets GPU plafonnés relativement à la baseline ; les autres contrôles restent à la borne provider.
        return control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => Math.Min(providerMaximum, baselineValue + 200d),
            PerformanceLabCandidateControl.GpuMemoryClockOffset => Math.Min(providerMaximum, baselineValue + 1000d),
            _ => providerMaximum,
        };
    }

    /// <summary>
    /// Turns the per-jump MHz caps into whole quantums. Core with quantum 5 gives floor(25/5) = 5,
    /// and with quantum 10 gives 2. With quantum 30, floor(25/30) = 0 is raised to 1, so one jump
    /// can exceed the MHz cap. Memory with quantum 20 gives floor(125/20) = 6.
    /// </summary>
    private static int MaximumSingleStepQuantums(PerformanceLabCandidateControl control, double quantum)
    {
        var limitMhz = control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => CoreMaximumSingleStepMhz,
            PerformanceLabCandidateControl.GpuMemoryClockOffset => MemoryMaximumSingleStepMhz,
            _ => 0d,
        };

        // Non-GPU controls, or a non-positive quantum, get int.MaxValue, so only the doubling and
        // the effective maximum limit their jumps.
        return limitMhz <= 0d || quantum <= 0d
            ? int.MaxValue
            : (int)Math.Max(1d, Math.Floor(limitMhz / quantum));
    }

    /// <summary>
    /// Poll non bloquant : avancer le palier en cours, verdict final, garde-fous ou arrêt.
    /// </summary>
    public PerformanceLabAutoCalibrationResult Poll(string? calibrationId, string? workloadExecutableName = null)
    {
        // Every poll result passes through FinalizeGeneratorState, so any terminal verdict stops
        // the generator in the same call.
        var result = PollCore(calibrationId, workloadExecutableName);
        return FinalizeGeneratorState(result);
    }

    private PerformanceLabAutoCalibrationResult PollCore(string? calibrationId, string? workloadExecutableName = null)
    {
        if (string.IsNullOrWhiteSpace(calibrationId))
        {
            return Refused("Identifiant de calibration obligatoire.");
        }

        lock (_sync)
        {
            // Also returns null when the store is not Valid, which then shows up as "not found".
            var state = FindCalibration(calibrationId);
            if (state is null)
            {
                return Refused("Calibration automatique introuvable.", calibrationId: calibrationId);
            }

            // A finished calibration is reported from its stored state without touching the
            // coordinator or the hardware.
            if (state.Status != PerformanceLabAutoCalibrationStatus.Running)
            {
                return FromState(state, state.Reason);
            }

            // A Running calibration needs both its in-memory policy and a current session. Only a
            // live Testing session registers a policy, so a missing one means the process
            // restarted or the calibration is between steps.
            if (!_activePolicies.TryGetValue(calibrationId, out var policy)
                || string.IsNullOrWhiteSpace(state.CurrentSessionId))
            {
                // Après un redémarrage, les policies actives sont absentes de la mémoire : la transaction
                // relève du recovery.
                return Refused(
                    "Aucune policy active pour cette calibration. En cas de redemarrage, la transaction doit " +
                    "etre traitee par recovery.",
                    calibrationId: calibrationId);
            }

            // A new coordinator is built on each poll from the remembered policy. Everything else
            // it needs comes from the lab and the injected sources.
            var coordinator = new PerformanceLabSustainedValidationCoordinator(
                _lab,
                _telemetry,
                _stability,
                policy,
                _utcNow,
                _gpuLoadGenerator);
            var progress = coordinator.Poll(state.CurrentSessionId, workloadExecutableName);
            // Passes the newest sample's timestamp along with the current load, so the generator
            // can regulate itself on fresh observations. Both are null when the coordinator
            // reported no GPU load.
            var latestGpuSample = progress.GpuLoad?.Samples is { Count: > 0 } samples
                ? samples[^1].TimestampUtc
                : (DateTime?)null;
            _gpuLoadGenerator.ReportObservedLoad(progress.GpuLoad?.CurrentPercent, latestGpuSample);
            _onDiagnostic?.Invoke(BuildPollDiagnostic(state, progress));
            // Intermediate progress is returned without persisting anything; the state only
            // changes once the coordinator gives a final verdict.
            if (progress.Status == PerformanceLabSustainedValidationStatus.Running)
            {
                return FromState(state, progress.Reason) with { ValidationProgress = progress };
            }

            // Any final verdict ends this session, so its policy is dropped before branching. A
            // next step registers a new one.
            _activePolicies.Remove(calibrationId);
            var now = _utcNow().ToUniversalTime();

            // Recovery from the coordinator ends the whole calibration; no further step or final
            // validation is attempted.
            if (progress.Status == PerformanceLabSustainedValidationStatus.RecoveryRequired)
            {
                return PersistAndReport(state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                    Reason = "Calibration automatique interrompue : " + progress.Reason,
                    Error = progress.Error,
                    CurrentSessionId = null,
                });
            }

            // Critical alerts fail the calibration even if the candidate itself verified, and the
            // current control gets no result entry.
            if (progress.CriticalAlertCount > 0)
            {
                return PersistAndReport(state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabAutoCalibrationStatus.Failed,
                    CurrentSessionId = null,
                    Reason = progress.Reason,
                    Error = progress.Error,
                }) with { ValidationProgress = progress };
            }

            var candidateVerified = progress.Status == PerformanceLabSustainedValidationStatus.CandidateVerified;

            // In final validation the verdict decides between Completed and retrying a smaller
            // combination; CurrentTargetValue is null in this phase.
            if (state.InFinalValidation)
            {
                return PersistAndReport(ResolveFinalValidationOutcome(
                    state,
                    candidateVerified,
                    CombineReasonAndError(progress.Reason, progress.Error),
                    now));
            }

            // In search, CurrentTargetValue is always set here, because TryAttemptSearchStep only
            // returns a Running state with a session together with its target.
            var control = state.Plan[state.CurrentControlIndex].Control;
            var target = state.CurrentTargetValue!.Value;
            return PersistAndReport(candidateVerified
                ? ResolveVerifiedSearchStep(state, control, target, now)
                : ResolveFailedSearchStep(
                    state,
                    control,
                    target,
                    CombineReasonAndError(progress.Reason, progress.Error),
                    now));
        }
    }

    public PerformanceLabAutoCalibrationResult Cancel(string? calibrationId)
    {
        var result = CancelCore(calibrationId);
        return FinalizeGeneratorState(result);
    }

    private PerformanceLabAutoCalibrationResult CancelCore(string? calibrationId)
    {
        if (string.IsNullOrWhiteSpace(calibrationId))
        {
            return Refused("Identifiant de calibration obligatoire.");
        }

        lock (_sync)
        {
            var state = FindCalibration(calibrationId);
            if (state is null)
            {
                return Refused("Calibration automatique introuvable.", calibrationId: calibrationId);
            }

            if (state.Status != PerformanceLabAutoCalibrationStatus.Running)
            {
                return FromState(state, state.Reason);
            }

            // The policy is dropped and the generator stopped before the lab cancel, so no later
            // poll can resume this step.
            _activePolicies.Remove(calibrationId);
            var sessionId = state.CurrentSessionId;
            _gpuLoadGenerator.Stop();
            var cancelResult = string.IsNullOrWhiteSpace(sessionId)
                ? new PerformanceLabOperationResult(true, null, "Aucune session active a annuler.")
                : _lab.CancelExplicitCandidateValidation(sessionId, "Annulation demandee via le moteur de calibration automatique.");

            // With no live session there is nothing to restore, so this counts as restored.
            // Otherwise only an explicit RestoreConfirmed from the lab gives Cancelled, and any
            // other answer, including a null session, gives RecoveryRequired.
            var restored = string.IsNullOrWhiteSpace(sessionId) || cancelResult.Session?.RestoreConfirmed == true;
            var now = _utcNow().ToUniversalTime();
            return PersistAndReport(state with
            {
                UpdatedAtUtc = now,
                Status = restored
                    ? PerformanceLabAutoCalibrationStatus.Cancelled
                    : PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                Reason = restored
                    ? "Annulation volontaire ; restore exact confirme."
                    : "Annulation demandee mais restore non confirme : " + cancelResult.Reason,
                Error = restored ? null : cancelResult.Error,
                CurrentSessionId = null,
            });
        }
    }

    /// <summary>Promotion explicite et manuelle d'une calibration dont la validation finale a réussi.</summary>
    public PerformanceLabOperationResult Promote(string? calibrationId)
    {
        if (string.IsNullOrWhiteSpace(calibrationId))
        {
            return new PerformanceLabOperationResult(false, null, "Identifiant de calibration obligatoire.");
        }

        lock (_sync)
        {
            var state = FindCalibration(calibrationId);
            if (state is null)
            {
                return new PerformanceLabOperationResult(false, null, "Calibration automatique introuvable.");
            }

            // Only Completed states carry FinalValidationSessionId, since
            // ResolveFinalValidationOutcome sets it only on a verified final run. Promotion acts
            // on that session through the lab, and the calibration state itself is left unchanged.
            if (state.Status != PerformanceLabAutoCalibrationStatus.Completed
                || string.IsNullOrWhiteSpace(state.FinalValidationSessionId))
            {
                return new PerformanceLabOperationResult(
                    false,
                    null,
                    "Seule une calibration Completed, dont la validation finale soutenue a reellement reussi, " +
                    $"peut etre promue (statut actuel : {state.Status}).");
            }

            return _lab.PromoteVerifiedCandidate(state.FinalValidationSessionId);
        }
    }

    /// <summary>
    /// Returns null for a blank id, an unknown id or an unreadable store, and never touches the
    /// hardware.
    /// </summary>
    public PerformanceLabAutoCalibrationResult? GetCalibration(string? calibrationId)
    {
        if (string.IsNullOrWhiteSpace(calibrationId))
        {
            return null;
        }

        lock (_sync)
        {
            var state = FindCalibration(calibrationId);
            return state is null ? null : FromState(state, state.Reason);
        }
    }

    /// <summary>
    /// Calibrations en cours dont un palier est sous validation active avec une policy en mémoire.
    /// </summary>
    public IReadOnlyList<string> GetActiveCalibrationIds()
    {
        lock (_sync)
        {
            // Skips the store read entirely when no policy is held in memory.
            if (_activePolicies.Count == 0)
            {
                return [];
            }

            var load = _store.Load();
            if (load.Status != PerformanceLabAutoCalibrationStoreStatus.Valid)
            {
                return [];
            }
            var active = new List<string>();
            // Keeps only ids whose persisted state is still Running with a current session, so a
            // stale in-memory policy for a finished calibration is not reported.
            foreach (var calibrationId in _activePolicies.Keys)
            {
                var calibration = load.Calibrations.FirstOrDefault(value =>
                    string.Equals(value.Id, calibrationId, StringComparison.OrdinalIgnoreCase));
                if (calibration is not null
                    && calibration.Status == PerformanceLabAutoCalibrationStatus.Running
                    && !string.IsNullOrWhiteSpace(calibration.CurrentSessionId))
                {
                    active.Add(calibrationId);
                }
            }

            return active;
        }
    }

    public void ReconcileAfterRestart()
    {
        lock (_sync)
        {
            var load = _store.Load();
            if (load.Status != PerformanceLabAutoCalibrationStoreStatus.Valid)
            {
                return;
            }

            // Only Running calibrations need reconciling; finished ones are kept as they are.
            var running = load.Calibrations
                .Where(calibration => calibration.Status == PerformanceLabAutoCalibrationStatus.Running)
                .ToList();
            if (running.Count == 0)
            {
                return;
            }

            var labLoad = _lab.Load();
            var now = _utcNow().ToUniversalTime();
            var reconciled = new List<PerformanceLabAutoCalibrationState>();
            foreach (var calibration in running)
            {
                // If the lab store is not Valid, or no session id was persisted, session stays
                // null and the calibration goes to RecoveryRequired. The same happens when
                // TryAttemptSearchStep had persisted a step before its write.
                var session = labLoad.Status == PerformanceLabStoreStatus.Valid && !string.IsNullOrWhiteSpace(calibration.CurrentSessionId)
                    ? labLoad.Sessions.FirstOrDefault(candidate =>
                        string.Equals(candidate.Id, calibration.CurrentSessionId, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (session is null)
                {
                    reconciled.Add(calibration with
                    {
                        UpdatedAtUtc = now,
                        Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                        Reason = CandidateInterruptedDuringValidationReason,
                        CurrentSessionId = null,
                    });
                    continue;
                }

                // Seul un palier déjà CandidateVerified permet une clôture Cancelled ; tout autre état exige un recovery.
                if (session.Stage == PerformanceLabValidationStage.CandidateVerified)
                {
                    reconciled.Add(calibration with
                    {
                        UpdatedAtUtc = now,
                        Status = PerformanceLabAutoCalibrationStatus.Cancelled,
                        Reason = "Calibration automatique interrompue par redemarrage Service ; le dernier palier " +
                                 "etait deja verifie et restaure exactement avant l'arret. Reprise automatique refusee.",
                        Error = null,
                        CurrentSessionId = null,
                    });
                }
                else if (session.Stage == PerformanceLabValidationStage.Testing)
                {
                    reconciled.Add(calibration with
                    {
                        UpdatedAtUtc = now,
                        Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                        Reason = CandidateInterruptedDuringValidationReason,
                        Error = session.Error,
                        CurrentSessionId = null,
                    });
                }
                else
                {
                    reconciled.Add(calibration with
                    {
                        UpdatedAtUtc = now,
                        Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                        Reason = CandidateInterruptedDuringValidationReason,
                        Error = CombineReasonAndError($"session cloturee en '{session.Stage}'", session.Error),
                        CurrentSessionId = null,
                    });
                }
            }

            // The store is rewritten with non-Running entries first and reconciled ones after
            // them. No Running entry survives this pass.
            var combined = load.Calibrations
                .Where(calibration => calibration.Status != PerformanceLabAutoCalibrationStatus.Running)
                .Concat(reconciled)
                .ToArray();
            _store.Save(combined);
        }
    }

    /// <summary>
    /// Walks the plan from CurrentControlIndex. Each unavailable control gets a ProviderRejected
    /// result carrying its plan reason and is skipped. The first available control starts growing
    /// from one quantum above its baseline. Once past the end, the index equals Plan.Count and the
    /// final phase begins.
    /// </summary>
    private PerformanceLabAutoCalibrationState AdvanceToNextAvailableControl(PerformanceLabAutoCalibrationState state, DateTime now)
    {
        var updated = state;
        var index = updated.CurrentControlIndex;
        while (index < updated.Plan.Count)
        {
            var plan = updated.Plan[index];
            if (!plan.Available)
            {
                updated = updated with
                {
                    Results = updated.Results.Append(new PerformanceLabAutoCalibrationControlResult(
                        plan.Control,
                        PerformanceLabAutoCalibrationControlOutcome.ProviderRejected,
                        plan.BaselineValue,
                        null,
                        null,
                        plan.Reason,
                        null)).ToArray(),
                };
                index++;
                continue;
            }

            // Example: baseline 0 and quantum 5 give a first target of 5. Available entries always
            // carry a baseline and quantum, as built in Preview.
            var firstTarget = plan.BaselineValue!.Value + plan.Quantum!.Value;
            var stepping = updated with
            {
                CurrentControlIndex = index,
                SearchPhase = PerformanceLabAutoCalibrationSearchPhase.Growing,
                StepQuantums = 1,
                RefinementCeiling = null,
            };
            // TryAttemptSearchStep may come back here through a refusal, so one call can run
            // through several controls.
            return TryAttemptSearchStep(stepping, plan.Control, firstTarget, now);
        }

        updated = updated with { CurrentControlIndex = index };
        return BeginFinalValidationOrFinish(updated, now);
    }

    /// <summary>
    /// Palier vérifié : croissance en doublant le pas jusqu'à la borne maximale, puis affinage au quantum en
    /// divisant le pas sous la première valeur refusée.
    /// </summary>
    private PerformanceLabAutoCalibrationState ResolveVerifiedSearchStep(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        double verifiedValue,
        DateTime now)
    {
        // Records the verified value as kept for this control, and the current session as its
        // category's evidence, before choosing the next move.
        var plan = state.Plan[state.CurrentControlIndex];
        var quantum = plan.Quantum!.Value;
        var maximum = plan.MaximumSoftwareValue!.Value;
        var retained = WithRetainedValue(state, control, verifiedValue, state.CurrentSessionId);

        if (state.SearchPhase == PerformanceLabAutoCalibrationSearchPhase.Growing)
        {
            // Reaching the effective maximum ends the control during growth, and no failed value
            // is recorded.
            if (verifiedValue >= maximum)
            {
                return AdvanceAfterControlFinalized(
                    FinalizeControlResult(
                        retained,
                        control,
                        PerformanceLabAutoCalibrationControlOutcome.Converged,
                        null,
                        "Borne maximale provider atteinte ; dernier palier valide conserve."),
                    now);
            }

            // The multiply is done in long arithmetic so doubling cannot overflow int before the
            // cap. Trace with core quantum 5, baseline 0, max 200 and cap 5: verified 5 (step 1)
            // leads to 15 (step 2), then 35 (step 4), then 60 (step 8 capped to 5), and after that
            // +25 per step.
            var doubledStep = (int)Math.Min(int.MaxValue, state.StepQuantums * 2L);
            doubledStep = Math.Min(doubledStep, MaximumSingleStepQuantums(control, quantum));
            // The target is clamped to the maximum, so the last jump can be shorter than the step;
            // verifying it then ends the control at the branch above.
            var nextTarget = Math.Min(verifiedValue + (doubledStep * quantum), maximum);
            return TryAttemptSearchStep(
                retained with
                {
                    SearchPhase = PerformanceLabAutoCalibrationSearchPhase.Growing,
                    StepQuantums = doubledStep,
                },
                control,
                nextTarget,
                now);
        }

        // Refining is only entered from ResolveFailedSearchStep or this method, and both set
        // RefinementCeiling, so it is non-null here.
        var ceiling = state.RefinementCeiling!.Value;
        // With a step of one quantum there is nothing finer to try; the ceiling is recorded as the
        // failed value.
        if (state.StepQuantums <= 1)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    retained,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Converged,
                    ceiling,
                    "Recherche affinee jusqu'au quantum provider ; dernier palier valide conserve."),
                now);
        }

        // Example continuing from a failure at 85 with 60 kept: the failure step tried 70 with
        // step 2. If 70 verifies, the step halves to 1 and 75 is tried; if 75 verifies, the
        // control converges with 85 recorded as refused.
        var halved = Math.Max(1, state.StepQuantums / 2);
        var halvedTarget = verifiedValue + (halved * quantum);
        // Keeps halving while the candidate would reach or pass the refused ceiling, never going
        // below one quantum.
        while (halvedTarget >= ceiling && halved > 1)
        {
            halved = Math.Max(1, halved / 2);
            halvedTarget = verifiedValue + (halved * quantum);
        }

        if (halvedTarget >= ceiling)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    retained,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Converged,
                    ceiling,
                    "Recherche affinee : le prochain quantum touche deja la valeur refusee ; dernier palier valide conserve."),
                now);
        }

        return TryAttemptSearchStep(
            retained with
            {
                SearchPhase = PerformanceLabAutoCalibrationSearchPhase.Refining,
                StepQuantums = halved,
                RefinementCeiling = ceiling,
            },
            control,
            halvedTarget,
            now);
    }

    /// <summary>
    /// Palier refusé avant validation : l'offset mémoire GPU sans palier retenu est retenté une seule fois à
    /// 2×quantum ; sinon le contrôle est finalisé.
    /// </summary>
    private PerformanceLabAutoCalibrationState RejectFirstStepOrRetryDoubledQuantum(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        double target,
        string failureDetail,
        DateTime now)
    {
        // Applies only to pre-write or start refusals, not to failed validations. The memory
        // offset gets a single retry at two quantums while it has no kept value, and the flag is
        // reset for each control by AdvanceAfterControlFinalized.
        if (control == PerformanceLabCandidateControl.GpuMemoryClockOffset
            && GetRetainedValue(state, control) is null
            && !state.MemoryOffsetDoublingAttempted)
        {
            var plan = state.Plan[state.CurrentControlIndex];
            // Example: baseline 0 and quantum 20 give a retry at 40. The retry is skipped when 40
            // exceeds the effective maximum. StepQuantums stays 1, so if 40 verifies, growth
            // resumes with a step of 2.
            var doubledTarget = plan.BaselineValue!.Value + (2d * plan.Quantum!.Value);
            if (doubledTarget <= plan.MaximumSoftwareValue!.Value)
            {
                return TryAttemptSearchStep(
                    state with
                    {
                        MemoryOffsetDoublingAttempted = true,
                    },
                    control,
                    doubledTarget,
                    now);
            }
        }

        // With no kept value the outcome is ProviderRejected, which later previews use to exclude
        // this control on the same identity; otherwise it is Failed.
        return AdvanceAfterControlFinalized(
            FinalizeControlResult(
                state,
                control,
                FirstStepRejectionOutcome(state, control),
                target,
                failureDetail),
            now);
    }

    /// <summary>
    /// Handles a step whose sustained validation did not verify. The first failure turns growth
    /// into refinement, with the failed value as the ceiling, and the step is halved back from the
    /// kept value.
    /// </summary>
    private PerformanceLabAutoCalibrationState ResolveFailedSearchStep(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        double failedValue,
        string failureDetail,
        DateTime now)
    {
        var quantum = state.Plan[state.CurrentControlIndex].Quantum!.Value;
        var retained = GetRetainedValue(state, control);
        // A validation failure with nothing kept ends the control as Failed, not ProviderRejected,
        // so it does not exclude the control from later previews.
        if (retained is null)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    state,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Failed,
                    failedValue,
                    "Premier palier refuse : aucune valeur retenue pour ce controle. " + failureDetail),
                now);
        }

        // During refinement the ceiling only moves down, to the lower of the old ceiling and the
        // new failure.
        var ceiling = state.SearchPhase == PerformanceLabAutoCalibrationSearchPhase.Refining
            ? Math.Min(state.RefinementCeiling!.Value, failedValue)
            : failedValue;
        // A failure at a one-quantum step means the kept value is already one quantum below the
        // refused one, so the search stops.
        if (state.StepQuantums <= 1)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    state,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Converged,
                    ceiling,
                    "Palier au quantum provider refuse ; dernier palier valide conserve. " + failureDetail),
                now);
        }

        // Example: 35 kept, 60 failed with step 5. The step halves to 2 and 35 + 10 = 45 is tried
        // with ceiling 60.
        var halved = Math.Max(1, state.StepQuantums / 2);
        var halvedTarget = retained.Value + (halved * quantum);
        while (halvedTarget >= ceiling && halved > 1)
        {
            halved = Math.Max(1, halved / 2);
            halvedTarget = retained.Value + (halved * quantum);
        }

        if (halvedTarget >= ceiling)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    state,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Converged,
                    ceiling,
                    "Recherche affinee : le prochain quantum touche deja la valeur refusee ; dernier palier valide conserve. " + failureDetail),
                now);
        }

        return TryAttemptSearchStep(
            state with
            {
                SearchPhase = PerformanceLabAutoCalibrationSearchPhase.Refining,
                StepQuantums = halved,
                RefinementCeiling = ceiling,
            },
            control,
            halvedTarget,
            now);
    }

    /// <summary>
    /// Moves to the next plan entry and resets every per-control search field. Kept values and the
    /// per-category evidence sessions stay, so later controls build their tunings on top of them.
    /// </summary>
    private PerformanceLabAutoCalibrationState AdvanceAfterControlFinalized(
        PerformanceLabAutoCalibrationState state,
        DateTime now)
    {
        return AdvanceToNextAvailableControl(
            state with
            {
                CurrentControlIndex = state.CurrentControlIndex + 1,
                CurrentSessionId = null,
                CurrentTargetValue = null,
                SearchPhase = PerformanceLabAutoCalibrationSearchPhase.Growing,
                StepQuantums = 1,
                RefinementCeiling = null,
                MemoryOffsetDoublingAttempted = false,
            },
            now);
    }

    private PerformanceLabAutoCalibrationState TryAttemptSearchStep(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        double target,
        DateTime now)
    {
        // Persists the target with no session before any hardware write, so a crash during the
        // write leaves a Running record without a session, which ReconcileAfterRestart sends to
        // recovery. The caller persists the returned state again.
        PersistAndReport(state with
        {
            UpdatedAtUtc = now,
            Status = PerformanceLabAutoCalibrationStatus.Running,
            CurrentTargetValue = target,
            CurrentSessionId = null,
        });

        // Without a measurable policy the control is ended as Failed at this target, and no write
        // is attempted.
        var policy = _previewPolicy(state.MinimumObservationDuration);
        if (!policy.Success || policy.Policy is null)
        {
            return AdvanceAfterControlFinalized(
                FinalizeControlResult(
                    state,
                    control,
                    PerformanceLabAutoCalibrationControlOutcome.Failed,
                    target,
                    "Cadence runtime pas mesurable pour ce palier : " + policy.Reason),
                now);
        }

        // The tuning carries the target for this control and the kept values of the other controls
        // in the same category.
        var tuning = BuildTuning(state, control, target);
        // Selects or stops the load workload before the pause, so the right kind is ready when the
        // write finishes.
        EnsureGeneratorForControl(control);
        // Générateur en pause pendant la préparation et l'écriture du candidat, repris ensuite.
        _gpuLoadGenerator.Pause();
        var prepare = _lab.PrepareExplicitCandidate(
            state.BaselineSessionId,
            tuning,
            "performance-lab-auto-calibration-engine");
        // A refusal before any write resumes the generator and goes through the memory-retry or
        // first-step rejection logic.
        if (!prepare.Success || prepare.Session is null)
        {
            _gpuLoadGenerator.Resume();
            return RejectFirstStepOrRetryDoubledQuantum(
                state,
                control,
                target,
                "Candidat refuse avant ecriture : " + CombineReasonAndError(prepare.Reason, prepare.Error),
                now);
        }

        // The generator is resumed after the start call whatever it returns.
        var start = _lab.StartExplicitCandidateValidation(prepare.Session.Id);
        _gpuLoadGenerator.Resume();
        // The step counts as live only if the session is Testing, a hardware write happened and an
        // applied time exists; anything else is handled as a refusal or a recovery.
        if (!start.Success || start.Session is null
            || start.Session.Stage != PerformanceLabValidationStage.Testing
            || !start.Session.HardwareWriteOccurred
            || start.Session.AppliedAtUtc is null)
        {
            // If the lab itself needs recovery, the calibration stops there. Its non-Running
            // status makes FinalizeGeneratorState stop the generator.
            if (start.Session?.Stage == PerformanceLabValidationStage.RecoveryRequired)
            {
                return state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                    Reason = "Calibration automatique interrompue : " + (start.Session?.Reason ?? start.Reason),
                    Error = start.Error,
                    CurrentSessionId = null,
                };
            }

            return RejectFirstStepOrRetryDoubledQuantum(
                state,
                control,
                target,
                "Candidat refuse ou rollback confirme : " + CombineReasonAndError(start.Session?.Reason ?? start.Reason, start.Session?.Error ?? start.Error),
                now);
        }

        // Registering the policy under the calibration id is what lets the next Poll judge this
        // session.
        _activePolicies[state.Id] = policy.Policy;
        return state with
        {
            UpdatedAtUtc = now,
            Status = PerformanceLabAutoCalibrationStatus.Running,
            Reason = $"Palier de recherche {control} applique " +
                $"(phase {state.SearchPhase}, pas={state.StepQuantums} quantum(s)) ; " +
                "validation soutenue courte active.",
            Error = null,
            CurrentSessionId = start.Session.Id,
            CurrentTargetValue = target,
        };
    }

    /// <summary>
    /// Aligne le générateur de charge GPU sur le contrôle testé : charge Core ou Memory pour les offsets GPU,
    /// arrêt pour les autres contrôles.
    /// </summary>
    private void EnsureGeneratorForControl(PerformanceLabCandidateControl control)
    {
        // Core and memory offsets each need their own GPU workload; CPU controls and PowerLimit
        // run with the generator stopped.
        GpuLoadWorkloadKind? needed = control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => GpuLoadWorkloadKind.Core,
            PerformanceLabCandidateControl.GpuMemoryClockOffset => GpuLoadWorkloadKind.Memory,
            _ => null,
        };

        if (needed is null)
        {
            _gpuLoadGenerator.Stop();
            return;
        }

        // A running generator switches workload instead of restarting. The out value from Start is
        // ignored, and the generator's state is reported later through FinalizeGeneratorState.
        if (_gpuLoadGenerator.IsRunning)
        {
            _gpuLoadGenerator.SwitchWorkload(needed.Value);
            return;
        }

        _gpuLoadGenerator.Start(needed.Value, out _);
    }

    private PerformanceLabAutoCalibrationState BeginFinalValidationOrFinish(PerformanceLabAutoCalibrationState state, DateTime now)
    {
        // The evidence sessions mark which categories kept at least one value. WithRetainedValue
        // sets them, with PowerLimit counted as GPU.
        var hasGpu = state.LastVerifiedGpuSessionId is not null;
        var hasCpu = state.LastVerifiedCpuSessionId is not null;

        // When both categories succeeded, no final validation runs and the calibration ends as
        // CompletedPartial, leaving the choice to the user.
        if (hasGpu && hasCpu)
        {
            // Aucune écriture combinée GPU+CPU : les deux tunings restent séparés, décision manuelle.
            return state with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.CompletedPartial,
                Reason = "Calibration automatique terminee : des tunings GPU et CPU stables existent separement, " +
                         "mais aucune ecriture combinee simultanee GPU+CPU n'est prise en charge par le " +
                         "provider actuel ; promotion automatique refusee, decision manuelle requise.",
                Error = null,
                CurrentSessionId = null,
            };
        }

        // Nothing kept in either category ends the calibration without any final write.
        if (!hasGpu && !hasCpu)
        {
            return state with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.CompletedNoTuning,
                Reason = "Calibration automatique terminee : aucun controle n'a pu retenir de palier stable ; aucun tuning GameBoost n'est disponible sur ce materiel.",
                Error = null,
                CurrentSessionId = null,
            };
        }

        // La validation finale soutenue porte sur la combinaison retenue de la seule catégorie verte.
        var retainedControls = RetainedControlsInOrder(state, gpuCategory: hasGpu);
        // The final-validation flag is set before the attempt, so a later Poll goes to
        // ResolveFinalValidationOutcome even if the attempt recurses through refusals.
        return TryAttemptFinalValidation(state with { InFinalValidation = true }, retainedControls, now);
    }

    /// <summary>
    /// Résout le verdict de la validation finale soutenue : chaque essai est consigné ; en cas d'échec, le dernier
    /// contrôle de la combinaison est exclu et le sous-ensemble restant est retesté.
    /// </summary>
    private PerformanceLabAutoCalibrationState ResolveFinalValidationOutcome(
        PerformanceLabAutoCalibrationState state,
        bool verified,
        string reason,
        DateTime now)
    {
        // The set under test is rebuilt from the kept values of the validated category minus every
        // control already excluded, and it matches what TryAttemptFinalValidation applied.
        var includedControls = RetainedControlsInOrder(state, gpuCategory: state.LastVerifiedGpuSessionId is not null)
            .Where(control => !state.FinalValidationExcluded.Contains(control))
            .ToArray();
        // Each attempt, success or failure, is appended with its controls and its session (null
        // when refused before a write), so the history shows every combination tried.
        var attempt = new PerformanceLabAutoCalibrationFinalValidationAttempt(
            includedControls,
            verified,
            reason,
            state.CurrentSessionId);
        var updatedState = state with
        {
            FinalValidationAttempts = state.FinalValidationAttempts.Append(attempt).ToArray(),
        };

        // Only this branch sets FinalValidationSessionId, which Promote requires.
        if (verified)
        {
            return updatedState with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.Completed,
                Reason = "Calibration automatique terminee : validation finale soutenue reussie sur " +
                         string.Join("+", includedControls) + " ; profil promouvable.",
                Error = null,
                CurrentSessionId = null,
                FinalValidationSessionId = state.CurrentSessionId,
            };
        }

        var candidates = includedControls.ToList();
        // Reached only if the included set is already empty, for example when no kept value
        // remains after exclusions.
        if (candidates.Count == 0)
        {
            return updatedState with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.CompletedNoTuning,
                Reason = "Validation finale soutenue refusee pour chaque combinaison testee " +
                    "(jusqu'a un seul controle) ; aucun tuning GameBoost n'est promouvable.",
                Error = null,
                CurrentSessionId = null,
            };
        }

        // Drops the last control in ControlOrder. Trace with core, memory and power kept: all
        // three fail, then core+memory fail, then core alone fails, which ends in
        // CompletedNoTuning with power, memory and core all excluded.
        var excludedControl = candidates[^1];
        var excludedNow = updatedState.FinalValidationExcluded.Append(excludedControl).ToList();
        var reducedCandidates = candidates.Take(candidates.Count - 1).ToList();
        if (reducedCandidates.Count == 0)
        {
            return updatedState with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.CompletedNoTuning,
                Reason = $"Validation finale soutenue refusee meme pour {excludedControl} seul ; " +
                    "aucun tuning GameBoost n'est promouvable.",
                Error = null,
                CurrentSessionId = null,
                FinalValidationExcluded = excludedNow,
            };
        }

        // Retries immediately with the smaller set; the recursion ends when an attempt goes live,
        // verifies, or the set runs out.
        return TryAttemptFinalValidation(
            updatedState with { FinalValidationExcluded = excludedNow },
            reducedCandidates,
            now);
    }

    /// <summary>
    /// Tente la validation finale soutenue de la combinaison retenue exacte : chaque contrôle à sa valeur retenue,
    /// les autres non touchés ; charge GPU Mixed tant qu'un contrôle GPU est inclus.
    /// </summary>
    private PerformanceLabAutoCalibrationState TryAttemptFinalValidation(
        PerformanceLabAutoCalibrationState state,
        IReadOnlyList<PerformanceLabCandidateControl> includedControls,
        DateTime now)
    {
        // Unlike in search, an unmeasurable cadence here stops the whole calibration in recovery
        // instead of dropping a control.
        var policy = _previewPolicy(state.FinalValidationMinimumObservationDuration);
        if (!policy.Success || policy.Policy is null)
        {
            return state with
            {
                UpdatedAtUtc = now,
                Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                Reason = "Cadence runtime pas mesurable pour la validation finale soutenue : " + policy.Reason,
                Error = policy.Error,
                CurrentSessionId = null,
            };
        }

        var tuning = BuildFinalTuning(state, includedControls);
        // Only the clock offsets need GPU load; a combination holding only PowerLimit runs with
        // the generator stopped.
        var gpuInvolved = includedControls.Contains(PerformanceLabCandidateControl.GpuCoreClockOffset)
            || includedControls.Contains(PerformanceLabCandidateControl.GpuMemoryClockOffset);
        if (gpuInvolved)
        {
            if (_gpuLoadGenerator.IsRunning)
            {
                _gpuLoadGenerator.SwitchWorkload(GpuLoadWorkloadKind.Mixed);
            }
            else
            {
                _gpuLoadGenerator.Start(GpuLoadWorkloadKind.Mixed, out _);
            }
        }
        else
        {
            _gpuLoadGenerator.Stop();
        }

        _gpuLoadGenerator.Pause();
        var prepare = _lab.PrepareExplicitCandidate(
            state.BaselineSessionId,
            tuning,
            "performance-lab-auto-calibration-engine-final-validation");
        // A refusal before any write counts as a failed attempt, which excludes the last control
        // and recurses.
        if (!prepare.Success || prepare.Session is null)
        {
            _gpuLoadGenerator.Resume();
            return ResolveFinalValidationOutcome(
                state with { CurrentSessionId = null },
                false,
                "Candidat de validation finale refuse avant ecriture : " + CombineReasonAndError(prepare.Reason, prepare.Error),
                now);
        }

        var start = _lab.StartExplicitCandidateValidation(prepare.Session.Id);
        _gpuLoadGenerator.Resume();
        // Same liveness rule as for search steps: Testing stage, a hardware write and an applied
        // time.
        if (!start.Success || start.Session is null
            || start.Session.Stage != PerformanceLabValidationStage.Testing
            || !start.Session.HardwareWriteOccurred
            || start.Session.AppliedAtUtc is null)
        {
            if (start.Session?.Stage == PerformanceLabValidationStage.RecoveryRequired)
            {
                return state with
                {
                    UpdatedAtUtc = now,
                    Status = PerformanceLabAutoCalibrationStatus.RecoveryRequired,
                    Reason = "Calibration automatique interrompue pendant la validation finale : " + (start.Session?.Reason ?? start.Reason),
                    Error = start.Error,
                    CurrentSessionId = null,
                };
            }

            return ResolveFinalValidationOutcome(
                state with { CurrentSessionId = null },
                false,
                "Candidat de validation finale refuse ou rollback confirme : " + CombineReasonAndError(start.Session?.Reason ?? start.Reason, start.Session?.Error ?? start.Error),
                now);
        }

        // The policy for the final duration is registered so that Poll can judge this sustained
        // run.
        _activePolicies[state.Id] = policy.Policy;
        return state with
        {
            UpdatedAtUtc = now,
            Status = PerformanceLabAutoCalibrationStatus.Running,
            Reason = "Validation finale soutenue en cours sur " + string.Join("+", includedControls) + ".",
            Error = null,
            CurrentSessionId = start.Session.Id,
            CurrentTargetValue = null,
        };
    }

    /// <summary>
    /// Turns available plan entries into unavailable ones when a stored calibration with the same
    /// hardware and capability fingerprints and the same algorithm version recorded them as
    /// ProviderRejected. An unreadable or empty store leaves the plan unchanged.
    /// </summary>
    private IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> ExcludePreviouslyProviderRejectedControls(
        IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> plans,
        string? hardwareFingerprint,
        string? capabilityFingerprint)
    {
        var load = _store.Load();
        if (load.Status != PerformanceLabAutoCalibrationStoreStatus.Valid || load.Calibrations.Count == 0)
        {
            return plans;
        }

        var rejected = load.Calibrations
            .Where(calibration =>
                string.Equals(calibration.CreatedForHardwareFingerprint, hardwareFingerprint, StringComparison.OrdinalIgnoreCase)
                && string.Equals(calibration.CreatedForCapabilityFingerprint, capabilityFingerprint, StringComparison.OrdinalIgnoreCase)
                // Une preuve produite par une autre version de l'algorithme ne peut pas exclure un contrôle.
                && string.Equals(calibration.AlgorithmVersion, CurrentAlgorithmVersion, StringComparison.Ordinal))
            .SelectMany(calibration => calibration.Results)
            .Where(result => result.Outcome == PerformanceLabAutoCalibrationControlOutcome.ProviderRejected)
            .Select(result => result.Control)
            .ToHashSet();
        if (rejected.Count == 0)
        {
            return plans;
        }

        // Only available entries are rewritten; an unavailable entry keeps its own provider
        // reason.
        return plans
            .Select(plan => plan.Available && rejected.Contains(plan.Control)
                ? plan with
                {
                    Available = false,
                    Reason = "Deja disprouve par une calibration precedente sur ce materiel : le premier palier au quantum " +
                             "provider n'a jamais pu etre confirme (ecriture refusee ou relecture non conforme). Non reoffert " +
                             "automatiquement tant que l'identite materiel/capacite ne change pas."
                }
                : plan)
            .ToArray();
    }

    /// <summary>
    /// With gpuCategory true this yields core, memory and power in plan order; with false it yields
    /// PPT, TDC and EDC. Only controls with a kept value are included.
    /// </summary>
    private static IReadOnlyList<PerformanceLabCandidateControl> RetainedControlsInOrder(PerformanceLabAutoCalibrationState state, bool gpuCategory)
    {
        return ControlOrder
            .Where(control => IsCpuControl(control) != gpuCategory)
            .Where(control => GetRetainedValue(state, control) is not null)
            .ToArray();
    }

    /// <summary>
    /// Seule la catégorie du contrôle ciblé reçoit un tuning : le contrôle ciblé prend la valeur visée, les autres
    /// contrôles de la même catégorie leur valeur retenue.
    /// </summary>
    private static SentinelValidatedTuning BuildTuning(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        double target)
    {
        // Example: testing memory at 40 with core kept at 60 and power kept at 120 gives a GPU
        // definition of (60, 40) plus power 120. The CPU fields are computed too, but are dropped
        // for non-CPU controls.
        double? retainedCore = control == PerformanceLabCandidateControl.GpuCoreClockOffset ? target : state.RetainedCore;
        double? retainedMemory = control == PerformanceLabCandidateControl.GpuMemoryClockOffset ? target : state.RetainedMemory;
        double? retainedPower = control == PerformanceLabCandidateControl.PowerLimit ? target : state.RetainedPower;
        double? retainedPpt = control == PerformanceLabCandidateControl.CpuPackagePowerTracking ? target : state.RetainedCpuPpt;
        double? retainedTdc = control == PerformanceLabCandidateControl.CpuThermalDesignCurrent ? target : state.RetainedCpuTdc;
        double? retainedEdc = control == PerformanceLabCandidateControl.CpuElectricalDesignCurrent ? target : state.RetainedCpuEdc;

        var gpu = retainedCore is not null || retainedMemory is not null
            ? new GpuTuningDefinition(retainedCore, retainedMemory, null)
            : null;
        var power = retainedPower is not null ? new PowerTuningDefinition(retainedPower) : null;
        var cpu = new CpuTuningDefinition(null, null)
        {
            PackagePowerTrackingWatts = retainedPpt,
            ThermalDesignCurrentAmps = retainedTdc,
            ElectricalDesignCurrentAmps = retainedEdc,
        };

        // A CPU control always sends a CPU definition and no GPU or power part; every other
        // control sends only GPU and power parts, each null when nothing applies.
        return new SentinelValidatedTuning(
            IsCpuControl(control) ? cpu : null,
            IsCpuControl(control) ? null : gpu,
            IsCpuControl(control) ? null : power,
            null);
    }

    /// <summary>
    /// Applies only the controls listed, each at its kept value. The category is read from the
    /// first control, because the callers pass only one category.
    /// </summary>
    private static SentinelValidatedTuning BuildFinalTuning(
        PerformanceLabAutoCalibrationState state,
        IReadOnlyList<PerformanceLabCandidateControl> includedControls)
    {
        // Les combinaisons testées restent de la même catégorie GPU ou CPU.
        if (includedControls.Count > 0 && IsCpuControl(includedControls[0]))
        {
            var cpu = new CpuTuningDefinition(null, null)
            {
                PackagePowerTrackingWatts = includedControls.Contains(PerformanceLabCandidateControl.CpuPackagePowerTracking) ? state.RetainedCpuPpt : null,
                ThermalDesignCurrentAmps = includedControls.Contains(PerformanceLabCandidateControl.CpuThermalDesignCurrent) ? state.RetainedCpuTdc : null,
                ElectricalDesignCurrentAmps = includedControls.Contains(PerformanceLabCandidateControl.CpuElectricalDesignCurrent) ? state.RetainedCpuEdc : null,
            };
            return new SentinelValidatedTuning(cpu, null, null, null);
        }

        double? core = includedControls.Contains(PerformanceLabCandidateControl.GpuCoreClockOffset) ? state.RetainedCore : null;
        double? memory = includedControls.Contains(PerformanceLabCandidateControl.GpuMemoryClockOffset) ? state.RetainedMemory : null;
        double? power = includedControls.Contains(PerformanceLabCandidateControl.PowerLimit) ? state.RetainedPower : null;

        var gpu = core is not null || memory is not null ? new GpuTuningDefinition(core, memory, null) : null;
        var powerTuning = power is not null ? new PowerTuningDefinition(power) : null;

        return new SentinelValidatedTuning(null, gpu, powerTuning, null);
    }

    /// <summary>
    /// Palier refusé sans aucune valeur retenue pour ce contrôle -> <c>ProviderRejected</c> ; sinon <c>Failed</c>.
    /// </summary>
    private static PerformanceLabAutoCalibrationControlOutcome FirstStepRejectionOutcome(PerformanceLabAutoCalibrationState state, PerformanceLabCandidateControl control)
    {
        return GetRetainedValue(state, control) is null
            ? PerformanceLabAutoCalibrationControlOutcome.ProviderRejected
            : PerformanceLabAutoCalibrationControlOutcome.Failed;
    }

    private static double? GetRetainedValue(PerformanceLabAutoCalibrationState state, PerformanceLabCandidateControl control)
    {
        return control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => state.RetainedCore,
            PerformanceLabCandidateControl.GpuMemoryClockOffset => state.RetainedMemory,
            PerformanceLabCandidateControl.PowerLimit => state.RetainedPower,
            PerformanceLabCandidateControl.CpuPackagePowerTracking => state.RetainedCpuPpt,
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => state.RetainedCpuTdc,
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => state.RetainedCpuEdc,
            _ => null,
        };
    }

    /// <summary>
    /// Sets the kept value and records the session as the latest evidence of the category.
    /// PowerLimit updates the GPU evidence.
    /// </summary>
    private static PerformanceLabAutoCalibrationState WithRetainedValue(PerformanceLabAutoCalibrationState state, PerformanceLabCandidateControl control, double value, string? sessionId)
    {
        var updated = control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => state with { RetainedCore = value },
            PerformanceLabCandidateControl.GpuMemoryClockOffset => state with { RetainedMemory = value },
            PerformanceLabCandidateControl.PowerLimit => state with { RetainedPower = value },
            PerformanceLabCandidateControl.CpuPackagePowerTracking => state with { RetainedCpuPpt = value },
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => state with { RetainedCpuTdc = value },
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => state with { RetainedCpuEdc = value },
            _ => state,
        };
        return IsCpuControl(control)
            ? updated with { LastVerifiedCpuSessionId = sessionId }
            : updated with { LastVerifiedGpuSessionId = sessionId };
    }

    /// <summary>
    /// Ajoute le résultat final d'un contrôle : baseline du plan, dernière valeur retenue et, s'il y en a une,
    /// la session de preuve de sa catégorie.
    /// </summary>
    private static PerformanceLabAutoCalibrationState FinalizeControlResult(
        PerformanceLabAutoCalibrationState state,
        PerformanceLabCandidateControl control,
        PerformanceLabAutoCalibrationControlOutcome outcome,
        double? failedValue,
        string reason)
    {
        // First throws when the control is missing from the plan; Preview always lists all six
        // controls, so that does not happen for stored plans.
        var plan = state.Plan.First(plan => plan.Control == control);
        var verified = GetRetainedValue(state, control);
        // The evidence is the last verified session of the control's category and may come from
        // another control; it is attached only when this control kept a value.
        var evidenceSessionId = IsCpuControl(control) ? state.LastVerifiedCpuSessionId : state.LastVerifiedGpuSessionId;
        var result = new PerformanceLabAutoCalibrationControlResult(
            control,
            outcome,
            plan.BaselineValue,
            verified,
            failedValue,
            reason,
            verified is not null ? evidenceSessionId : null);
        return state with { Results = state.Results.Append(result).ToArray() };
    }

    private static bool IsCpuControl(PerformanceLabCandidateControl control)
    {
        return control is PerformanceLabCandidateControl.CpuPackagePowerTracking
            or PerformanceLabCandidateControl.CpuThermalDesignCurrent
            or PerformanceLabCandidateControl.CpuElectricalDesignCurrent;
    }

    /// <summary>
    /// Replaces any stored entry with the same id (case-insensitive) by the given state, appended
    /// last. Only an Invalid store status blocks the save; the result then reports Success false
    /// with the state's status and no in-progress control.
    /// </summary>
    private PerformanceLabAutoCalibrationResult PersistAndReport(PerformanceLabAutoCalibrationState state)
    {
        var load = _store.Load();
        if (load.Status == PerformanceLabAutoCalibrationStoreStatus.Invalid)
        {
            return new PerformanceLabAutoCalibrationResult(
                false,
                state.Status,
                state.Id,
                null,
                state.CurrentTargetValue,
                state.InFinalValidation,
                state.Results,
                state.FinalValidationAttempts,
                null,
                "Magasin de calibration automatique indisponible pour la persistance.",
                load.Warning);
        }

        // The whole list is written back on each save, so the load-modify-save cycle relies on the
        // caller holding _sync.
        var calibrations = load.Calibrations
            .Where(existing => !string.Equals(existing.Id, state.Id, StringComparison.OrdinalIgnoreCase))
            .Append(state)
            .ToArray();
        var save = _store.Save(calibrations);
        if (!save.Success)
        {
            return new PerformanceLabAutoCalibrationResult(
                false,
                state.Status,
                state.Id,
                null,
                state.CurrentTargetValue,
                state.InFinalValidation,
                state.Results,
                state.FinalValidationAttempts,
                null,
                "Persistance de la calibration automatique impossible.",
                save.Error);
        }

        return FromState(state, state.Reason);
    }

    /// <summary>
    /// Any store status other than Valid yields null, which is stricter than PersistAndReport,
    /// where only Invalid blocks.
    /// </summary>
    private PerformanceLabAutoCalibrationState? FindCalibration(string calibrationId)
    {
        var load = _store.Load();
        if (load.Status != PerformanceLabAutoCalibrationStoreStatus.Valid)
        {
            return null;
        }

        return load.Calibrations.FirstOrDefault(calibration =>
            string.Equals(calibration.Id, calibrationId, StringComparison.OrdinalIgnoreCase));
    }

    private static PerformanceLabAutoCalibrationResult FromState(
        PerformanceLabAutoCalibrationState state,
        string reason)
    {
        // Failed, RecoveryRequired and Refused report Success false; Running and every completion
        // or cancel status report true.
        var success = state.Status is PerformanceLabAutoCalibrationStatus.Running
            or PerformanceLabAutoCalibrationStatus.Completed
            or PerformanceLabAutoCalibrationStatus.CompletedPartial
            or PerformanceLabAutoCalibrationStatus.CompletedNoTuning
            or PerformanceLabAutoCalibrationStatus.Cancelled;
        // The in-progress control is only reported during search while Running and with the index
        // inside the plan; in final validation it is null.
        var inProgressControl = (state.Status == PerformanceLabAutoCalibrationStatus.Running
            && !state.InFinalValidation
            && state.CurrentControlIndex < state.Plan.Count)
            ? state.Plan[state.CurrentControlIndex].Control
            : (PerformanceLabCandidateControl?)null;
        return new PerformanceLabAutoCalibrationResult(
            success,
            state.Status,
            state.Id,
            inProgressControl,
            state.InFinalValidation ? null : state.CurrentTargetValue,
            state.InFinalValidation,
            state.Results,
            state.FinalValidationAttempts,
            state.Status == PerformanceLabAutoCalibrationStatus.Completed ? state.FinalValidationSessionId : null,
            reason,
            state.Error);
    }

    /// <summary>
    /// Refusals carry no results and are never persisted; the calibration id is echoed only when
    /// the caller had one.
    /// </summary>
    private static PerformanceLabAutoCalibrationResult Refused(
        string reason,
        string? error = null,
        string? calibrationId = null)
    {
        return new PerformanceLabAutoCalibrationResult(
            false,
            PerformanceLabAutoCalibrationStatus.Refused,
            calibrationId,
            null,
            null,
            false,
            [],
            [],
            null,
            reason,
            error);
    }

    private static PerformanceLabAutoCalibrationPreview PreviewFailure(string reason, string? error = null)
    {
        return new PerformanceLabAutoCalibrationPreview(false, null, [], null, null, null, null, reason, error);
    }

    /// <summary>
    /// Example: core and memory available, 60 s search, 90.5 s final:
    /// "AUTO-CALIBRATION-CORE+MEM-60S-90.5S-" followed by the first eight challenge characters in
    /// upper case. Invariant culture keeps the decimal point as '.'.
    /// </summary>
    private static string BuildConfirmationText(
        IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> plan,
        TimeSpan searchDuration,
        TimeSpan finalValidationDuration,
        string challengeId)
    {
        var controls = string.Join("+", plan.Where(value => value.Available).Select(value => ControlToken(value.Control)));
        // The [..8] slice requires at least eight characters; the challenge ids from Preview are
        // 32.
        return string.Format(
            CultureInfo.InvariantCulture,
            "AUTO-CALIBRATION-{0}-{1:0.###}S-{2:0.###}S-{3}",
            string.IsNullOrEmpty(controls) ? "NONE" : controls,
            searchDuration.TotalSeconds,
            finalValidationDuration.TotalSeconds,
            challengeId[..8].ToUpperInvariant());
    }

    private static string ControlToken(PerformanceLabCandidateControl control)
    {
        // Every control in ControlOrder has a token; any other value throws.
        return control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset => "CORE",
            PerformanceLabCandidateControl.GpuMemoryClockOffset => "MEM",
            PerformanceLabCandidateControl.PowerLimit => "POWER",
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
            _ => throw new ArgumentOutOfRangeException(nameof(control)),
        };
    }

    /// <summary>
    /// Bit-level equality with no tolerance: 0.0 and -0.0 differ, and a NaN only matches a NaN with
    /// the same bits. Any provider drift, however small, forces a new preview.
    /// </summary>
    private static bool Same(double left, double right)
    {
        return BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);
    }

    /// <summary>
    /// Example: reason "A" with error "B" gives "A | B"; a null or blank error returns the reason
    /// unchanged.
    /// </summary>
    private static string CombineReasonAndError(string? reason, string? error)
    {
        return string.IsNullOrWhiteSpace(error)
            ? reason!
            : reason + " | " + error;
    }

    /// <summary>
    /// Everything Start needs to build the calibration without reading Preview's inputs again; it
    /// is kept in _pendingCalibration until it is consumed or replaced.
    /// </summary>
    private sealed record PendingCalibrationChallenge(
        string ChallengeId,
        string ConfirmationText,
        string BaselineSessionId,
        string ProfileId,
        string HardwareFingerprint,
        string CapabilityFingerprint,
        IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> Plan,
        TimeSpan SearchStepMinimumObservationDuration,
        TimeSpan FinalValidationMinimumObservationDuration);
}
