/*
 * Runs a two-step CPU limit write check that writes back the value already in place, so a real
 * apply and restore happen with no net change. Preview reads the current PPT, TDC or EDC value
 * fresh from the provider, picks the most recently updated eligible GameBoost profile, checks
 * provider support and stores one pending challenge with an exact confirmation text. Execute
 * accepts only that challenge and text, then re-checks the profile fingerprints, provider name,
 * CPU device id and a bit-identical fresh value before starting a validation session and ending it
 * to restore. Both methods share the single pending slot under one lock, so a new Preview replaces
 * any earlier challenge.
 */
using System.Globalization;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode;

/// <summary>Preuve CPU bout en bout same-value: preview fraiche, confirmation exacte, apply, restore.</summary>
public sealed class CpuSameValueWriteSmokeService
{
    private readonly SentinelProfileService _profiles;
    private readonly IGameBoostTuningProvider _provider;
    private readonly GameBoostTuningSessionEngine _transactions;
    /// <summary>
    /// The only outstanding challenge: set by a successful Preview, cleared at the start of every
    /// Preview and as soon as Execute gets past the confirmation check.
    /// </summary>
    private PendingSmoke? _pending;
    /// <summary>
    /// Serializes Preview and Execute so the pending slot and the capture, apply and restore
    /// sequence never interleave between callers.
    /// </summary>
    private readonly object _sync = new();

    public CpuSameValueWriteSmokeService(
        SentinelProfileService profiles,
        IGameBoostTuningProvider provider,
        GameBoostTuningSessionEngine transactions)
    {
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
    }

    /// <summary>
    /// Only these three controls are mapped by TryCaptureCurrentValue and BuildConfirmationText;
    /// the latter throws for any other control, so this guard must run first.
    /// </summary>
    private static bool IsCpuControl(PerformanceLabCandidateControl control) =>
        control is PerformanceLabCandidateControl.CpuPackagePowerTracking
            or PerformanceLabCandidateControl.CpuThermalDesignCurrent
            or PerformanceLabCandidateControl.CpuElectricalDesignCurrent;

    public CpuSameValueSmokePreview Preview(PerformanceLabCandidateControl control)
    {
        lock (_sync)
        {
            // Clearing before any check means a failed preview also invalidates an older
            // challenge, so Execute can never act on a stale one.
            _pending = null;
            if (!IsCpuControl(control))
                return PreviewFailure(control, "Ce smoke ne couvre que les controles CPU (PPT/TDC/EDC).");

            // The discovery interface is needed for the descriptor whose device id is recorded
            // here and compared again in Execute.
            if (_provider is not IGameBoostTuningDiscoveryProvider discoveryProvider)
                return PreviewFailure(control, "Le provider n'expose pas de descriptor read-only.");

            var profileLoad = _profiles.LoadProfiles();
            if (profileLoad.Status != SentinelProfileStoreStatus.Valid)
                return PreviewFailure(control, "Magasin de profils GameBoost indisponible.", profileLoad.Warning);

            // Among eligible profiles the newest UpdatedAtUtc wins; OrderByDescending is stable,
            // so ties keep store order.
            var profile = profileLoad.Profiles
                .Where(IsEligibleGameBoost)
                .OrderByDescending(candidate => candidate.UpdatedAtUtc)
                .FirstOrDefault();
            if (profile is null)
                return PreviewFailure(control, "Aucun profil GameBoost RequiresValidation eligible.");

            var descriptor = discoveryProvider.Descriptor;
            if (!TryCaptureCurrentValue(_provider, control, out var currentValue, out var valueError))
                return PreviewFailure(control, "Aucune valeur actuelle lisible pour ce controle (capture fraiche).", valueError, descriptor);

            // The tuning carries the value just read, so applying it writes the same limit back.
            var tuning = PerformanceLabCandidatePlanner.BuildSingleControlTuning(control, currentValue);
            GameBoostTuningSupportResult support;
            try { support = _provider.CheckSupport(tuning); }
            catch (Exception exception) { return PreviewFailure(control, "CheckSupport a echoue.", Describe(exception), descriptor); }
            if (!support.IsSupported)
                return PreviewFailure(control, support.Reason, support.Error, descriptor);

            // The "N" format gives 32 hex digits without hyphens; only the first eight appear in
            // the confirmation text.
            var challengeId = Guid.NewGuid().ToString("N");
            var confirmationText = BuildConfirmationText(control, currentValue, challengeId);
            // Prefers the CPU sub-provider's device id and falls back to the top-level descriptor
            // when none is exposed.
            var cpuIdentity = ResolveCpuIdentity(_provider);
            _pending = new PendingSmoke(
                challengeId,
                confirmationText,
                profile.Id,
                profile.CreatedForHardwareFingerprint,
                profile.CreatedForCapabilityFingerprint,
                _provider.Name,
                cpuIdentity.deviceId ?? descriptor.DeviceId,
                control,
                currentValue,
                tuning);

            return new CpuSameValueSmokePreview(
                true,
                _provider.Name,
                cpuIdentity.deviceId ?? descriptor.DeviceId,
                control,
                currentValue,
                challengeId,
                confirmationText,
                "Preview same-value prete (aucun changement net attendu). Aucune ecriture n'a ete effectuee.",
                null);
        }
    }

    public CpuSameValueSmokeResult Execute(string? challengeId, string? confirmationText)
    {
        lock (_sync)
        {
            // A blank id or text, no pending challenge, or an id that differs after trimming
            // (ordinal, case-sensitive) fails without reporting any pending details.
            if (string.IsNullOrWhiteSpace(challengeId) || string.IsNullOrWhiteSpace(confirmationText) ||
                _pending is null || !string.Equals(challengeId.Trim(), _pending.ChallengeId, StringComparison.Ordinal))
            {
                return ExecuteFailure(null, "Challenge smoke same-value absent, inconnu ou remplace.");
            }

            var pending = _pending;
            // On a wrong text the challenge stays pending, so the caller can retry with the exact
            // text.
            if (!string.Equals(confirmationText.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
                return ExecuteFailure(pending, "Confirmation exacte absente. Aucune ecriture effectuee.");

            // From here the challenge is consumed: any later failure needs a new Preview.
            _pending = null;
            var profileLoad = _profiles.LoadProfiles();
            if (profileLoad.Status != SentinelProfileStoreStatus.Valid)
                return ExecuteFailure(pending, "Magasin de profils GameBoost indisponible.", profileLoad.Warning);

            // The profile is found by id ignoring case, but both fingerprints must match the
            // preview exactly; its eligibility is not checked again.
            var profile = profileLoad.Profiles.FirstOrDefault(value =>
                string.Equals(value.Id, pending.ProfileId, StringComparison.OrdinalIgnoreCase));
            if (profile is null ||
                !string.Equals(profile.CreatedForHardwareFingerprint, pending.HardwareFingerprint, StringComparison.Ordinal) ||
                !string.Equals(profile.CreatedForCapabilityFingerprint, pending.CapabilityFingerprint, StringComparison.Ordinal))
            {
                return ExecuteFailure(pending, "Profil ou fingerprints modifies depuis la preview.");
            }

            if (!string.Equals(_provider.Name, pending.ProviderName, StringComparison.Ordinal) ||
                _provider is not IGameBoostTuningDiscoveryProvider discoveryProvider)
            {
                return ExecuteFailure(pending, "Provider change depuis la preview.");
            }

            var descriptor = discoveryProvider.Descriptor;
            var cpuIdentity = ResolveCpuIdentity(_provider);
            var cpuDeviceId = cpuIdentity.deviceId ?? descriptor.DeviceId;
            // An uninitialized descriptor or a different device id (case ignored) means the
            // hardware under the provider is not the one previewed.
            if (!descriptor.IsInitialized || !string.Equals(cpuDeviceId, pending.DeviceId, StringComparison.OrdinalIgnoreCase))
                return ExecuteFailure(pending, "CPU/provider different depuis la preview.");

            // Same compares bit patterns, so 142 against 142.00000001 counts as changed; any
            // capture error also fails here and its message is dropped.
            if (!TryCaptureCurrentValue(_provider, pending.Control, out var freshValue, out _) || !Same(freshValue, pending.Value))
                return ExecuteFailure(pending, "La valeur actuelle a change depuis la preview. Nouvelle preview obligatoire.");

            GameBoostTuningSupportResult support;
            try { support = _provider.CheckSupport(pending.Tuning); }
            catch (Exception exception) { return ExecuteFailure(pending, "CheckSupport final a echoue.", Describe(exception)); }
            if (!support.IsSupported)
                return ExecuteFailure(pending, "Le provider refuse maintenant le candidat.", support.Error ?? support.Reason);

            GameBoostTuningSessionState state;
            // Recalibration is disabled so the session applies exactly the previewed tuning; an
            // exception here is reported as nothing applied.
            try { state = _transactions.BeginValidationSession(profile, pending.Tuning, allowRecalibration: false); }
            catch (Exception exception) { return ExecuteFailure(pending, "Demarrage transactionnel same-value impossible.", Describe(exception)); }

            // When the apply is not confirmed, the session's own restore flags are passed through
            // so the caller can see whether it rolled back.
            if (!state.Applied)
            {
                return new CpuSameValueSmokeResult(
                    false,
                    false,
                    state.RestoreAttempted,
                    state.Restored,
                    pending.ProviderName,
                    pending.DeviceId,
                    pending.Control,
                    pending.Value,
                    "Apply same-value non confirme. " + state.Reason,
                    state.Error);
            }

            GameBoostTuningSessionState restore;
            // EndSession performs the restore; if it throws, the result reports applied and
            // restore attempted but not restored.
            try { restore = _transactions.EndSession(); }
            catch (Exception exception)
            {
                return new CpuSameValueSmokeResult(
                    false,
                    true,
                    true,
                    false,
                    pending.ProviderName,
                    pending.DeviceId,
                    pending.Control,
                    pending.Value,
                    "Apply confirme mais Restore a leve une exception. Recovery requis.",
                    Describe(exception));
            }

            // Success requires both a restore attempt and a confirmed restore; an
            // applied-but-unrestored result keeps Success false.
            var restored = restore.RestoreAttempted && restore.Restored;
            return new CpuSameValueSmokeResult(
                restored,
                true,
                restore.RestoreAttempted,
                restore.Restored,
                pending.ProviderName,
                pending.DeviceId,
                pending.Control,
                pending.Value,
                restored
                    ? "Smoke same-value applique puis restaure exactement. Aucun changement net de limite CPU."
                    : "Smoke same-value applique mais Restore non confirme. Recovery requis.",
                restore.Error);
        }
    }

    /// <summary>
    /// Takes a full provider capture on every call and accepts either an AMD CPU snapshot or the
    /// CPU part of a combined snapshot; current stays 0 whenever false is returned.
    /// </summary>
    private static bool TryCaptureCurrentValue(
        IGameBoostTuningProvider provider,
        PerformanceLabCandidateControl control,
        out double current,
        out string? error)
    {
        current = 0;
        var capture = provider.CaptureCurrentState();
        if (!capture.Success)
        {
            error = capture.Error ?? capture.Reason;
            return false;
        }

        var cpu = capture.Snapshot switch
        {
            AmdCpuTuningSnapshot value => value,
            CombinedGpuCpuTuningSnapshot combined => combined.Cpu as AmdCpuTuningSnapshot,
            _ => null
        };
        if (cpu is null)
        {
            error = "Capture ne contient aucun etat CPU exploitable.";
            return false;
        }

        var nullableRead = control switch
        {
            PerformanceLabCandidateControl.CpuPackagePowerTracking => cpu.PackagePowerTrackingWatts,
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => cpu.ThermalDesignCurrentAmps,
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => cpu.ElectricalDesignCurrentAmps,
            _ => null
        };
        // Zero, negative, NaN and infinite readings are treated as unreadable, so only a positive
        // finite limit can be written back.
        if (nullableRead is null || !double.IsFinite(nullableRead.Value) || nullableRead.Value <= 0)
        {
            error = "Valeur CPU fraiche illisible pour ce controle.";
            return false;
        }

        current = nullableRead.Value;
        error = null;
        return true;
    }

    /// <summary>
    /// Eligible means a GameBoost profile awaiting validation, with no validated tuning yet and
    /// both fingerprints present, since Execute compares them later.
    /// </summary>
    private static bool IsEligibleGameBoost(SentinelPerformanceProfile profile) =>
        profile.Type == SentinelProfileType.GameBoost &&
        profile.Status == SentinelProfileStatus.RequiresValidation &&
        profile.TuningDefinition.Status == SentinelTuningStatus.NotValidated &&
        profile.TuningDefinition.ValidatedTuning is null &&
        !string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint) &&
        !string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint);

    /// <summary>
    /// Failure previews carry no value, challenge or confirmation text, so nothing can be executed
    /// from them; the device id is still resolved for display.
    /// </summary>
    private CpuSameValueSmokePreview PreviewFailure(
        PerformanceLabCandidateControl control,
        string reason,
        string? error = null,
        GameBoostTuningProviderDescriptor? descriptor = null) =>
        new(
            false,
            _provider.Name,
            ResolveCpuIdentity(_provider).deviceId ?? descriptor?.DeviceId,
            control,
            null,
            null,
            null,
            reason,
            error);

    /// <summary>
    /// A combined provider with a CPU sub-provider is resolved to that sub-provider; a provider
    /// without the discovery interface yields two nulls.
    /// </summary>
    private static (string? deviceId, string? deviceName) ResolveCpuIdentity(IGameBoostTuningProvider provider)
    {
        var cpuProvider = provider is CombinedGpuCpuTuningProvider { CpuProvider: not null } combined
            ? combined.CpuProvider
            : provider;
        return cpuProvider is IGameBoostTuningDiscoveryProvider discoveryProvider
            ? (discoveryProvider.Descriptor.DeviceId, discoveryProvider.Descriptor.DeviceName)
            : (null, null);
    }

    /// <summary>
    /// All four flags are false: nothing was applied, attempted or restored.
    /// </summary>
    private CpuSameValueSmokeResult ExecuteFailure(PendingSmoke? pending, string reason, string? error = null) =>
        new(
            false,
            false,
            false,
            false,
            pending?.ProviderName ?? _provider.Name,
            pending?.DeviceId,
            pending?.Control,
            pending?.Value,
            reason,
            error);

    /// <summary>
    /// Exact bit equality: 0.0 and -0.0 differ, and no tolerance is allowed; captured values here
    /// are always positive and finite.
    /// </summary>
    private static bool Same(double left, double right) =>
        BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    /// <summary>
    /// Example: PPT at 142 with a challenge id starting 3f2a9c1b gives
    /// ECRIRE-SAMEVALUE-CPU_PPT-142-3F2A9C1B; 88.5 prints as 88.5, with up to eight decimals and a
    /// dot in any culture.
    /// </summary>
    private static string BuildConfirmationText(PerformanceLabCandidateControl control, double value, string challengeId)
    {
        var axis = control switch
        {
            PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
            PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
            _ => throw new ArgumentOutOfRangeException(nameof(control))
        };
        var challenge = challengeId[..8].ToUpperInvariant();
        return string.Format(CultureInfo.InvariantCulture, "ECRIRE-SAMEVALUE-{0}-{1:0.########}-{2}", axis, value, challenge);
    }

    /// <summary>
    /// GetBaseException walks to the innermost exception, so the message names the root cause's
    /// type rather than a wrapper.
    /// </summary>
    private static string Describe(Exception exception)
    {
        var root = exception.GetBaseException();
        return root.GetType().Name + ": " + root.Message;
    }

    /// <summary>
    /// Everything captured at preview time that Execute compares against, plus the exact tuning
    /// that will be applied.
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
        double Value,
        SentinelValidatedTuning Tuning);
}
