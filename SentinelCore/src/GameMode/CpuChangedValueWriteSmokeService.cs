/*
 * Runs a two-step, confirmation-gated smoke test that raises one CPU limit (PPT, TDC or EDC) by
 * exactly one unit through a validation session and then restores it. Preview picks the most
 * recently updated eligible GameBoost profile, captures and normalizes the live value, checks
 * provider support, and stores one pending challenge with its confirmation text. Execute accepts
 * only that challenge and exact text, consumes it, re-verifies profile, fingerprints, provider,
 * device and live value, then applies and immediately ends the session to restore. All mutable
 * state is the single pending challenge, guarded by one lock, so a new Preview replaces any
 * earlier challenge.
 */
using System;
using System.Globalization;
using System.Linq;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

public sealed class CpuChangedValueWriteSmokeService
{
    /// <summary>
    /// Each quantum is 1, so the target is always the baseline plus one unit; for example, a PPT
    /// baseline of 88 W gives a target of 89 W.
    /// </summary>
    internal const double PptQuantumWatts = 1d;
    internal const double TdcQuantumAmps = 1d;
    internal const double EdcQuantumAmps = 1d;

    /// <summary>
    /// Measured in the control's own unit (W or A): a raw 88.004 normalizes to 88 and is accepted,
    /// while 88.5 is refused.
    /// </summary>
    private const double WholeValueToleranceUnits = 0.01;

    private readonly object _sync = new();
    private readonly SentinelProfileService _profiles;
    private readonly IGameBoostTuningProvider _provider;
    private readonly GameBoostTuningSessionEngine _transactions;
    /// <summary>
    /// The only challenge Execute will accept; null when there is none, and replaced or cleared by
    /// every Preview call.
    /// </summary>
    private PendingSmoke? _pending;

    public CpuChangedValueWriteSmokeService(SentinelProfileService profiles, IGameBoostTuningProvider provider,
        GameBoostTuningSessionEngine transactions)
    {
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
    }

    public CpuChangedValueSmokePreview Preview(PerformanceLabCandidateControl control)
    {
        lock (_sync)
        {
            // Cleared before any check, so a failing Preview also invalidates the previous
            // challenge and leaves nothing executable.
            _pending = null;
            if (!IsCpuControl(control))
            {
                return PreviewFailure(control, "Ce smoke changed-value ne couvre que les controles CPU (PPT/TDC/EDC).");
            }

            // The discovery interface is required because its descriptor supplies the device id
            // and, in Execute, the initialization state.
            if (_provider is not IGameBoostTuningDiscoveryProvider provider)
            {
                return PreviewFailure(control, "Le provider n'expose pas de descriptor read-only.");
            }

            var profiles = _profiles.LoadProfiles();
            if (profiles.Status != SentinelProfileStoreStatus.Valid)
            {
                return PreviewFailure(control, "Magasin de profils GameBoost indisponible.", profiles.Warning);
            }

            // Among eligible profiles, the one with the latest UpdatedAtUtc is chosen.
            var profile = profiles.Profiles
                .Where(IsEligibleGameBoost)
                .OrderByDescending(candidate => candidate.UpdatedAtUtc)
                .FirstOrDefault();
            if (profile == null)
            {
                return PreviewFailure(control, "Aucun profil GameBoost RequiresValidation eligible.");
            }

            var descriptor = provider.Descriptor;
            // The value is captured fresh from the provider at preview time, not taken from the
            // profile.
            if (!TryCaptureCurrentValue(_provider, control, out var rawCurrent, out var captureError))
            {
                return PreviewFailure(control, "Aucune valeur actuelle lisible pour ce controle (capture fraiche).",
                    captureError, descriptor);
            }

            // The normalized whole value becomes the baseline; on refusal the raw value is still
            // returned so the caller can show what was read.
            if (!TryNormalizeCurrentValue(rawCurrent, control, out var current, out var normalizationReason))
            {
                return PreviewFailure(control, normalizationReason, null, descriptor, rawCurrent);
            }

            var quantum = QuantumFor(control);
            var target = current + quantum;
            // The tuning touches only this one control, set to the target value.
            var tuning = PerformanceLabCandidatePlanner.BuildSingleControlTuning(control, target);
            GameBoostTuningSupportResult support;
            try
            {
                // Exceptions from the provider become a failed preview instead of propagating.
                support = _provider.CheckSupport(tuning);
            }
            catch (Exception ex)
            {
                return PreviewFailure(control, "CheckSupport a echoue.", Describe(ex), descriptor);
            }

            if (!support.IsSupported)
            {
                return PreviewFailure(control, support.Reason, support.Error, descriptor);
            }

            var challengeId = Guid.NewGuid().ToString("N");
            var confirmation = BuildConfirmationText(control, current, target, challengeId);
            // For a combined GPU/CPU provider the CPU sub-provider's device id is preferred,
            // falling back to the top-level descriptor.
            var (cpuDeviceId, _) = ResolveCpuIdentity(_provider);
            var deviceId = cpuDeviceId ?? descriptor.DeviceId;
            // The null-forgiving fingerprints are backed by IsEligibleGameBoost, which rejects
            // blank fingerprints.
            _pending = new PendingSmoke(
                challengeId,
                confirmation,
                profile.Id,
                profile.CreatedForHardwareFingerprint!,
                profile.CreatedForCapabilityFingerprint!,
                _provider.Name,
                deviceId,
                control,
                current,
                target,
                tuning);

            // Success result carrying baseline, target, quantum, the challenge id and the exact
            // confirmation text the caller must echo back; nothing has been written yet.
            return new CpuChangedValueSmokePreview(
                true,
                _provider.Name,
                deviceId,
                control,
                current,
                target,
                quantum,
                null,
                null,
                challengeId,
                confirmation,
                $"Preview changed-value prete (+{quantum:0.####} {UnitFor(control)} exactement). Aucune ecriture n'a ete effectuee.",
                null,
                rawCurrent);
        }
    }

    public CpuChangedValueSmokeResult Execute(string? challengeId, string? confirmationText)
    {
        lock (_sync)
        {
            // The challenge id is trimmed and compared ordinally; a missing, stale or replaced id
            // fails without reporting pending details.
            if (string.IsNullOrWhiteSpace(challengeId)
                || string.IsNullOrWhiteSpace(confirmationText)
                || _pending == null
                || !string.Equals(challengeId.Trim(), _pending.ChallengeId, StringComparison.Ordinal))
            {
                return ExecuteFailure(null, "Challenge smoke changed-value absent, inconnu ou remplace.");
            }

            var pending = _pending;
            // A wrong confirmation leaves the pending challenge in place, so the caller may retry
            // with the correct text.
            if (!string.Equals(confirmationText.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
            {
                return ExecuteFailure(pending, "Confirmation exacte absente. Aucune ecriture effectuee.");
            }

            // The challenge is consumed here, before the remaining checks, so any later failure
            // requires a new Preview.
            _pending = null;
            var profiles = _profiles.LoadProfiles();
            if (profiles.Status != SentinelProfileStoreStatus.Valid)
            {
                return ExecuteFailure(pending, "Magasin de profils GameBoost indisponible.", profiles.Warning);
            }

            // The profile is found again by id (case-insensitive) and must keep the exact
            // fingerprints recorded at preview time; eligibility rules are not evaluated again.
            var profile = profiles.Profiles.FirstOrDefault(value => string.Equals(value.Id, pending.ProfileId, StringComparison.OrdinalIgnoreCase));
            if (profile == null
                || !string.Equals(profile.CreatedForHardwareFingerprint, pending.HardwareFingerprint, StringComparison.Ordinal)
                || !string.Equals(profile.CreatedForCapabilityFingerprint, pending.CapabilityFingerprint, StringComparison.Ordinal))
            {
                return ExecuteFailure(pending, "Profil ou fingerprints modifies depuis la preview.");
            }

            // The provider must keep the same name and still expose a descriptor.
            if (!string.Equals(_provider.Name, pending.ProviderName, StringComparison.Ordinal)
                || _provider is not IGameBoostTuningDiscoveryProvider provider)
            {
                return ExecuteFailure(pending, "Provider change depuis la preview.");
            }

            var descriptor = provider.Descriptor;
            var (currentCpuDeviceId, _) = ResolveCpuIdentity(_provider);
            var currentDeviceId = currentCpuDeviceId ?? descriptor.DeviceId;
            // The device is compared case-insensitively against the id resolved during Preview,
            // using the same CPU-first resolution.
            if (!descriptor.IsInitialized || !string.Equals(currentDeviceId, pending.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return ExecuteFailure(pending, "CPU/provider different depuis la preview.");
            }

            // The live value is re-captured and re-normalized and must match the baseline bit for
            // bit; capture and normalization errors are folded into one message.
            if (!TryCaptureCurrentValue(_provider, pending.Control, out var freshRaw, out _)
                || !TryNormalizeCurrentValue(freshRaw, pending.Control, out var freshNormalized, out _)
                || !Same(freshNormalized, pending.BaselineValue))
            {
                return ExecuteFailure(pending, "La valeur actuelle a change depuis la preview. Nouvelle preview obligatoire.");
            }

            GameBoostTuningSupportResult support;
            try
            {
                // Support is checked again on the stored tuning, since provider state may have
                // moved since Preview.
                support = _provider.CheckSupport(pending.Tuning);
            }
            catch (Exception ex)
            {
                return ExecuteFailure(pending, "CheckSupport final a echoue.", Describe(ex));
            }

            if (!support.IsSupported)
            {
                return ExecuteFailure(pending, "Le provider refuse maintenant le candidat.", support.Error ?? support.Reason);
            }

            GameBoostTuningSessionState applied;
            try
            {
                // The actual write happens inside the transaction engine's validation session for
                // the re-verified profile.
                applied = _transactions.BeginValidationSession(profile, pending.Tuning, false);
            }
            catch (Exception ex)
            {
                return ExecuteFailure(pending, "Demarrage transactionnel changed-value impossible.", Describe(ex));
            }

            // When the apply is not confirmed, the session's own restore flags are reported so the
            // caller knows whether rollback happened.
            if (!applied.Applied)
            {
                return new CpuChangedValueSmokeResult(false, false, applied.RestoreAttempted, applied.Restored,
                    pending.ProviderName, pending.DeviceId, pending.Control, pending.BaselineValue, pending.TargetValue,
                    "Apply changed-value non confirme. " + applied.Reason, applied.Error);
            }

            GameBoostTuningSessionState restored;
            try
            {
                // Ending the session is what restores the original value.
                restored = _transactions.EndSession();
            }
            catch (Exception ex)
            {
                // A throw here reports applied true, restore attempted true and restored false,
                // signalling that recovery is needed.
                return new CpuChangedValueSmokeResult(false, true, true, false,
                    pending.ProviderName, pending.DeviceId, pending.Control, pending.BaselineValue, pending.TargetValue,
                    "Apply confirme mais Restore a leve une exception. Recovery requis.", Describe(ex));
            }

            // Success requires both an attempted and a confirmed restore.
            var success = restored.RestoreAttempted && restored.Restored;
            return new CpuChangedValueSmokeResult(
                success,
                true,
                restored.RestoreAttempted,
                restored.Restored,
                pending.ProviderName,
                pending.DeviceId,
                pending.Control,
                pending.BaselineValue,
                pending.TargetValue,
                success
                    ? "Smoke changed-value applique (+1 W) puis restaure exactement vers la valeur d'origine."
                    : "Smoke changed-value applique mais Restore non confirme. Recovery requis.",
                restored.Error);
        }
    }

    /// <summary>
    /// Fresh capture of the currently applied CPU scalar. Falls back to the
    /// CPU leg of a combined session. Returns the raw value; normalization
    /// into the integer API domain is separate so a PM table that reports
    /// fractional current is refused rather than silently rounded.
    /// </summary>
    private static bool TryCaptureCurrentValue(IGameBoostTuningProvider provider,
        PerformanceLabCandidateControl control, out double current, out string? error)
    {
        // Zeroed so the out value is defined on every failure path.
        current = 0d;
        var capture = provider.CaptureCurrentState();
        if (!capture.Success)
        {
            error = capture.Error ?? capture.Reason;
            return false;
        }

        // A combined snapshot contributes only its CPU leg, and only when that leg is an AMD
        // snapshot; anything else yields null and fails below.
        AmdCpuTuningSnapshot? cpu = capture.Snapshot switch
        {
            AmdCpuTuningSnapshot amd => amd,
            CombinedGpuCpuTuningSnapshot combined => combined.Cpu as AmdCpuTuningSnapshot,
            _ => null,
        };
        var value = control switch
        {
            PerformanceLabCandidateControl.CpuPackagePowerTracking => cpu?.PackagePowerTrackingWatts,
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => cpu?.ThermalDesignCurrentAmps,
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => cpu?.ElectricalDesignCurrentAmps,
            _ => (double?)null,
        };
        // Null, NaN, infinity, zero and negative readings are all refused.
        if (value is not { } fresh || !double.IsFinite(fresh) || fresh <= 0d)
        {
            error = "Valeur CPU fraiche illisible pour ce controle.";
            return false;
        }

        current = fresh;
        error = null;
        return true;
    }

    /// <summary>
    /// Changed-value operates in the supported integer API domain. A raw
    /// value must already be within <see cref="WholeValueToleranceUnits"/>
    /// of a whole number; otherwise the smoke refuses without calling the
    /// provider, because the candidate tuning and the Restore tuning both
    /// quantize exactly and must round-trip to the same scalar.
    /// </summary>
    private static bool TryNormalizeCurrentValue(double rawCurrent,
        PerformanceLabCandidateControl control, out double normalized, out string? reason)
    {
        // Rounds to the nearest whole number with halves away from zero; for example 87.995 rounds
        // to 88, the 0.005 difference is within tolerance and 88 is returned.
        var rounded = Math.Round(rawCurrent, MidpointRounding.AwayFromZero);
        if (Math.Abs(rawCurrent - rounded) <= WholeValueToleranceUnits)
        {
            normalized = rounded;
            reason = null;
            return true;
        }

        normalized = 0d;
        // The API name only enriches the refusal message.
        var api = control switch
        {
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "SetFastLimit",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "SetTDCVDDLimit",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "SetEDCVDDLimit",
            _ => "l'API entiere",
        };
        reason = $"Valeur PM table {rawCurrent:0.########} {UnitFor(control)} " +
                 $"n'est pas a <= {WholeValueToleranceUnits} {UnitFor(control)} d'un entier ; " +
                 $"un Restore exact via l'API entiere {api} n'est pas garanti. " +
                 "Changed-value refuse par prudence (aucun arrondi silencieux).";
        return false;
    }

    /// <summary>
    /// A combined provider with a null CPU sub-provider falls back to itself; a provider without a
    /// descriptor yields no identity.
    /// </summary>
    private static (string? DeviceId, string? DeviceName) ResolveCpuIdentity(IGameBoostTuningProvider provider)
    {
        var source = provider is CombinedGpuCpuTuningProvider combined && combined.CpuProvider != null
            ? combined.CpuProvider
            : provider;
        return source is IGameBoostTuningDiscoveryProvider discovery
            ? (discovery.Descriptor.DeviceId, discovery.Descriptor.DeviceName)
            : (null, null);
    }

    /// <summary>
    /// Throws for non-CPU controls; Preview calls IsCpuControl first, so that path is not reached
    /// from there.
    /// </summary>
    private static double QuantumFor(PerformanceLabCandidateControl control) => control switch
    {
        PerformanceLabCandidateControl.CpuPackagePowerTracking => PptQuantumWatts,
        PerformanceLabCandidateControl.CpuThermalDesignCurrent => TdcQuantumAmps,
        PerformanceLabCandidateControl.CpuElectricalDesignCurrent => EdcQuantumAmps,
        _ => throw new ArgumentOutOfRangeException(nameof(control)),
    };

    private static string UnitFor(PerformanceLabCandidateControl control) => control switch
    {
        PerformanceLabCandidateControl.CpuPackagePowerTracking => "W",
        PerformanceLabCandidateControl.CpuThermalDesignCurrent => "A",
        PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "A",
        _ => throw new ArgumentOutOfRangeException(nameof(control)),
    };

    private static bool IsCpuControl(PerformanceLabCandidateControl control) =>
        control is PerformanceLabCandidateControl.CpuPackagePowerTracking
            or PerformanceLabCandidateControl.CpuThermalDesignCurrent
            or PerformanceLabCandidateControl.CpuElectricalDesignCurrent;

    /// <summary>
    /// Only profiles never written by a GameBoost tuning session qualify.
    /// </summary>
    private static bool IsEligibleGameBoost(SentinelPerformanceProfile profile) =>
        profile.Type == SentinelProfileType.GameBoost &&
        profile.Status == SentinelProfileStatus.RequiresValidation &&
        profile.TuningDefinition.Status == SentinelTuningStatus.NotValidated &&
        profile.TuningDefinition.ValidatedTuning is null &&
        !string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint) &&
        !string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint);

    /// <summary>
    /// Failure previews carry no baseline, target, quantum or challenge, only the reason, the error
    /// and an optional raw reading.
    /// </summary>
    private CpuChangedValueSmokePreview PreviewFailure(PerformanceLabCandidateControl control, string? reason,
        string? error = null, GameBoostTuningProviderDescriptor? descriptor = null, double? rawCurrentValue = null) =>
        new(false, _provider.Name,
            ResolveCpuIdentity(_provider).DeviceId ?? descriptor?.DeviceId,
            control, null, null, null, null, null, null, null, reason, error, rawCurrentValue);

    /// <summary>
    /// Execute failures report nothing applied or restored; without a pending challenge the current
    /// provider name is used.
    /// </summary>
    private CpuChangedValueSmokeResult ExecuteFailure(PendingSmoke? pending, string reason, string? error = null) =>
        new(false, false, false, false, pending?.ProviderName ?? _provider.Name, pending?.DeviceId,
            pending?.Control, pending?.BaselineValue, pending?.TargetValue, reason, error);

    /// <summary>
    /// Compares raw bit patterns, so 0.0 and -0.0 differ; the values compared are already whole
    /// after rounding, so equal readings match exactly.
    /// </summary>
    private static bool Same(double left, double right) =>
        BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    private static string BuildConfirmationText(PerformanceLabCandidateControl control, double baseline, double target, string challengeId)
    {
        // The control token makes the confirmation text specific to the control being changed.
        var controlToken = control switch
        {
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
            _ => throw new ArgumentOutOfRangeException(nameof(control)),
        };
        // Takes the first eight hex characters of the "N"-formatted GUID; invariant formatting
        // keeps the numbers culture-neutral, for example ECRIRE-CHANGEDVALUE-CPU_PPT-88-89-
        // followed by those eight characters.
        var suffix = challengeId[..8].ToUpperInvariant();
        return string.Format(CultureInfo.InvariantCulture,
            "ECRIRE-CHANGEDVALUE-{0}-{1:0.########}-{2:0.########}-{3}", controlToken, baseline, target, suffix);
    }

    private static string Describe(Exception exception)
    {
        // Reports the innermost exception, so wrapper exceptions do not hide the root cause.
        var root = exception.GetBaseException();
        return root.GetType().Name + ": " + root.Message;
    }

    /// <summary>
    /// Captures everything Execute re-verifies against the live state before writing, plus the
    /// exact tuning to apply.
    /// </summary>
    private sealed record PendingSmoke(
        string ChallengeId,
        string ConfirmationText,
        string ProfileId,
        string HardwareFingerprint,
        string CapabilityFingerprint,
        string ProviderName,
        string DeviceId,
        PerformanceLabCandidateControl Control,
        double BaselineValue,
        double TargetValue,
        SentinelValidatedTuning Tuning);
}
