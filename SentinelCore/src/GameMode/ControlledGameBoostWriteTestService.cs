/*
 * Runs a two-step, user-confirmed write test of one GameBoost tuning control. Preview finds an
 * eligible profile, plans a candidate from the provider's read-only descriptor, checks provider
 * support, and stores a pending challenge that holds an exact confirmation phrase. Execute accepts
 * that phrase, re-checks that the profile, fingerprints, provider, device and candidate are
 * unchanged, applies the tuning through the session engine, and then ends the session at once to
 * restore the baseline. Both methods run under one lock and share the single pending challenge, so
 * Preview must come before Execute, and each new Preview replaces the earlier challenge. Most
 * failures come back as result objects rather than exceptions.
 */
using System;
using System.Globalization;
using System.Linq;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.GameMode
{
    /// <summary>
    /// Bounded test service: exact confirmation,
    /// changed-value validation plus exact Restore.
    /// </summary>
    public sealed class ControlledGameBoostWriteTestService
    {
        private readonly SentinelProfileService _profiles;
        private readonly IGameBoostTuningProvider _provider;
        private readonly GameBoostTuningSessionEngine _transactions;
        /// <summary>
        /// Clock used for the planning timestamp; it can be injected so tests control time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Serializes Preview and Execute so the pending challenge and the transaction-state checks
        /// are never interleaved.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Holds at most one challenge: Preview clears or replaces it, and Execute consumes it once
        /// the confirmation text matches.
        /// </summary>
        private PendingChallenge? _pending;

        public ControlledGameBoostWriteTestService(
            SentinelProfileService profiles, IGameBoostTuningProvider provider,
            GameBoostTuningSessionEngine transactions, Func<DateTime>? utcNow = null)
        {
            _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
            // Defaults to the system UTC clock when none is supplied.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public ControlledGameBoostWritePreview Preview(PerformanceLabCandidateControl control)
        {
            lock (_sync)
            {
                // Cleared first, so a preview that fails at any later step leaves nothing
                // executable.
                _pending = null;
                var transactionReason = GetTransactionBlockReason();
                if (transactionReason != null) return PreviewFailure(control, transactionReason);
                var load = _profiles.LoadProfiles();
                if (load.Status != SentinelProfileStoreStatus.Valid)
                    return PreviewFailure(control, "Magasin de profils GameBoost indisponible.", load.Warning);
                // Among eligible profiles, the one with the latest UpdatedAtUtc wins.
                var profile = load.Profiles.Where(IsEligibleGameBoost)
                    .OrderByDescending(candidate => candidate.UpdatedAtUtc).FirstOrDefault();
                if (profile == null) return PreviewFailure(control, "Aucun profil GameBoost RequiresValidation eligible.");
                // The descriptor is reachable only through the discovery interface, so a provider
                // without it cannot be previewed.
                if (_provider is not IGameBoostTuningDiscoveryProvider discovery)
                    return PreviewFailure(control, "Le provider n'expose pas de descriptor read-only.");
                var descriptor = discovery.Descriptor;
                var planResult = PerformanceLabCandidatePlanner.PlanInitial(
                    _provider.Name, descriptor, _utcNow().ToUniversalTime());
                if (!planResult.Success)
                    return PreviewFailure(control, planResult.Reason, planResult.Error, descriptor);
                var candidate = planResult.Candidates.FirstOrDefault(value => value.Control == control);
                if (candidate == null)
                {
                    // Looks for a planner rejection whose text starts with the control's enum
                    // name, ignoring case, and falls back to a generic message if none matches.
                    var rejection = planResult.Rejections.FirstOrDefault(value =>
                        value.StartsWith(control.ToString(), StringComparison.OrdinalIgnoreCase))
                        ?? "Le controle demande ne possede aucun candidat V1G exploitable.";
                    return PreviewFailure(control, rejection, descriptor: descriptor);
                }
                GameBoostTuningSupportResult support;
                // A throwing support check is turned into a failed preview carrying the innermost
                // exception's type and message.
                try { support = _provider.CheckSupport(candidate.Tuning); }
                catch (Exception exception)
                { return PreviewFailure(control, "CheckSupport a echoue.", Describe(exception), descriptor); }
                if (!support.IsSupported) return PreviewFailure(control, support.Reason, support.Error, descriptor);

                // Format "N" yields 32 hex digits without hyphens, so the 8-character suffix taken
                // later always exists.
                var challengeId = Guid.NewGuid().ToString("N");
                var text = BuildConfirmationText(control, candidate.BaselineValue, candidate.TargetValue, challengeId);
                // The null-forgiving fingerprints are safe to store because IsEligibleGameBoost
                // already required both to be non-blank.
                _pending = new PendingChallenge(challengeId, text, profile.Id,
                    profile.CreatedForHardwareFingerprint!, profile.CreatedForCapabilityFingerprint!,
                    _provider.Name, descriptor.DeviceId, control, candidate.BaselineValue,
                    candidate.TargetValue, candidate.SoftwareQuantum, candidate.Tuning);
                return new ControlledGameBoostWritePreview(true, _provider.Name, descriptor.DeviceId,
                    descriptor.DeviceName, control, candidate.BaselineValue, candidate.TargetValue,
                    candidate.SoftwareQuantum, candidate.MinimumSoftwareValue, candidate.MaximumSoftwareValue,
                    challengeId, text, "Preview read-only prete. Aucune ecriture n'a ete effectuee.");
            }
        }

        public ControlledGameBoostWriteResult Execute(string challengeId, string confirmationText)
        {
            lock (_sync)
            {
                // The id is trimmed and compared ordinally; a missing or wrong id returns before
                // the pending challenge is touched, so it stays valid.
                if (string.IsNullOrWhiteSpace(challengeId) || string.IsNullOrWhiteSpace(confirmationText)
                    || _pending == null || !string.Equals(challengeId.Trim(), _pending.ChallengeId, StringComparison.Ordinal))
                    return ExecuteFailure(null, "Challenge V1H absent, inconnu ou remplace.");
                var pending = _pending;
                // A wrong confirmation also keeps the challenge, so the user can retry with the
                // exact phrase.
                if (!string.Equals(confirmationText.Trim(), pending.ConfirmationText, StringComparison.Ordinal))
                    return ExecuteFailure(pending, "Confirmation exacte absente. Aucune ecriture effectuee.");
                // Consumed before the remaining checks, so after any later failure, or after an
                // apply, the same challenge cannot be replayed and a new Preview is required.
                _pending = null;
                var transactionReason = GetTransactionBlockReason();
                if (transactionReason != null) return ExecuteFailure(pending, transactionReason);
                var load = _profiles.LoadProfiles();
                if (load.Status != SentinelProfileStoreStatus.Valid)
                    return ExecuteFailure(pending, "Magasin de profils GameBoost indisponible.", load.Warning);
                // The profile is matched by id ignoring case, but the fingerprints must match
                // exactly, ordinally.
                var profile = load.Profiles.FirstOrDefault(value =>
                    string.Equals(value.Id, pending.ProfileId, StringComparison.OrdinalIgnoreCase));
                if (profile == null || !IsEligibleGameBoost(profile)
                    || !string.Equals(profile.CreatedForHardwareFingerprint, pending.HardwareFingerprint, StringComparison.Ordinal)
                    || !string.Equals(profile.CreatedForCapabilityFingerprint, pending.CapabilityFingerprint, StringComparison.Ordinal))
                    return ExecuteFailure(pending, "Profil ou fingerprints modifies depuis la preview.");
                if (!string.Equals(_provider.Name, pending.ProviderName, StringComparison.Ordinal)
                    || _provider is not IGameBoostTuningDiscoveryProvider discovery)
                    return ExecuteFailure(pending, "Provider change depuis la preview.");
                var descriptor = discovery.Descriptor;
                // An uninitialized descriptor or a different device id means the hardware changed
                // since the preview.
                if (!descriptor.IsInitialized
                    || !string.Equals(descriptor.DeviceId, pending.DeviceId, StringComparison.OrdinalIgnoreCase))
                    return ExecuteFailure(pending, "GPU/provider different depuis la preview.");
                // Planning runs again, and baseline, target and quantum must match bit for bit,
                // with the tuning checked by SameTuning; any drift, including a vanished
                // candidate, forces a new preview.
                var current = PerformanceLabCandidatePlanner.PlanInitial(_provider.Name, descriptor,
                    _utcNow().ToUniversalTime());
                var currentCandidate = current.Candidates.FirstOrDefault(value => value.Control == pending.Control);
                if (currentCandidate == null || !Same(currentCandidate.BaselineValue, pending.BaselineValue)
                    || !Same(currentCandidate.TargetValue, pending.TargetValue)
                    || !Same(currentCandidate.SoftwareQuantum, pending.SoftwareQuantum)
                    || !PerformanceLabCandidateBuilder.SameTuning(currentCandidate.Tuning, pending.Tuning))
                    return ExecuteFailure(pending, "Le candidat a change depuis la preview. Nouvelle preview obligatoire.");
                GameBoostTuningSupportResult support;
                try { support = _provider.CheckSupport(pending.Tuning); }
                catch (Exception exception)
                { return ExecuteFailure(pending, "CheckSupport final a echoue.", Describe(exception)); }
                // The provider error is preferred over the reason when one is present.
                if (!support.IsSupported)
                    return ExecuteFailure(pending, "Le provider refuse maintenant le candidat.", support.Error ?? support.Reason);
                GameBoostTuningSessionState state;
                // allowRecalibration is false: only a profile awaiting its first validation is
                // accepted.
                try { state = _transactions.BeginValidationSession(profile, pending.Tuning, allowRecalibration: false); }
                catch (Exception exception)
                { return ExecuteFailure(pending, "Demarrage transactionnel V1H impossible.", Describe(exception)); }
                // When the apply is not confirmed, the restore outcome that the session state
                // reports is still passed through, and a restore that was attempted but not
                // confirmed is flagged.
                if (!state.Applied)
                    return new ControlledGameBoostWriteResult(false, false, state.RestoreAttempted,
                        state.Restored, state.RestoreAttempted && !state.Restored, pending.ProviderName, pending.DeviceId,
                        pending.Control, pending.BaselineValue, pending.TargetValue, pending.SoftwareQuantum,
                        "Apply changed-value non confirme. " + state.Reason, state.Error);
                GameBoostTuningSessionState ended;
                // EndSession performs the restore; if it throws, the tuning is known to be applied
                // but its restore is unknown, so the result demands recovery.
                try { ended = _transactions.EndSession(); }
                catch (Exception exception)
                {
                    return new ControlledGameBoostWriteResult(false, true, true, false, true, pending.ProviderName, pending.DeviceId,
                        pending.Control, pending.BaselineValue, pending.TargetValue, pending.SoftwareQuantum,
                        "Apply confirme mais Restore a leve une exception. Recovery requis.", Describe(exception));
                }
                // Success requires both an attempted and a confirmed restore; otherwise the result
                // is marked as needing recovery.
                var restored = ended.RestoreAttempted && ended.Restored;
                return new ControlledGameBoostWriteResult(restored, true, ended.RestoreAttempted, ended.Restored,
                    !ended.Restored, pending.ProviderName, pending.DeviceId, pending.Control, pending.BaselineValue,
                    pending.TargetValue, pending.SoftwareQuantum, restored
                        ? "Changed-value V1H applique puis restaure exactement. Aucune validation de stabilite n'est accordee."
                        : "Changed-value applique mais Restore non confirme. Recovery requis.", ended.Error);
            }
        }

        /// <summary>
        /// Returns a blocking message when recovery is Blocked or when a requested transaction is
        /// not yet restored, and null when a new write may start.
        /// </summary>
        private string? GetTransactionBlockReason()
        {
            if (_transactions.GetRecoveryState().Status == GameBoostTuningRecoveryStatus.Blocked)
                return "GameBoost recovery est bloque. Aucun nouveau write n'est autorise.";
            var state = _transactions.GetState();
            return state.Requested && !state.Restored
                ? "Une transaction GameBoost est deja active ou non restauree." : null;
        }

        /// <summary>
        /// Eligible means a GameBoost profile awaiting its first validation, with no validated
        /// tuning, requiring thermal monitoring and stability validation, and carrying both
        /// fingerprints.
        /// </summary>
        private static bool IsEligibleGameBoost(SentinelPerformanceProfile profile)
        {
            return profile.Type == SentinelProfileType.GameBoost
                && profile.Status == SentinelProfileStatus.RequiresValidation
                && profile.TuningDefinition.Status == SentinelTuningStatus.NotValidated
                && profile.TuningDefinition.ValidatedTuning == null
                && profile.Requirements.RequiresThermalMonitoring
                && profile.Requirements.RequiresStabilityValidation
                && !string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint)
                && !string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint);
        }

        /// <summary>
        /// A failed preview carries the provider name and, when a descriptor is known, its device
        /// id and name; all candidate and challenge fields are null.
        /// </summary>
        private ControlledGameBoostWritePreview PreviewFailure(
            PerformanceLabCandidateControl control, string reason, string? error = null,
            GameBoostTuningProviderDescriptor? descriptor = null)
            => new(false, _provider.Name, descriptor?.DeviceId, descriptor?.DeviceName, control,
                null, null, null, null, null, null, null, reason, error);

        /// <summary>
        /// With no challenge, the provider name falls back to the current provider and every
        /// candidate field is null.
        /// </summary>
        private ControlledGameBoostWriteResult ExecuteFailure(
            PendingChallenge? pending, string reason, string? error = null)
            => new(false, false, false, false, false, pending?.ProviderName ?? _provider.Name,
                pending?.DeviceId, pending?.Control, pending?.BaselineValue, pending?.TargetValue,
                pending?.SoftwareQuantum, reason, error);

        /// <summary>
        /// Builds a phrase the user must type exactly. For example, PowerLimit with baseline 100,
        /// target 105 and a challenge starting "a1b2c3d4" gives "ECRIRE-POWER-100-105-A1B2C3D4".
        /// </summary>
        private static string BuildConfirmationText(
            PerformanceLabCandidateControl control, double baseline, double target, string challengeId)
        {
            var safePrefix = control switch
            {
                PerformanceLabCandidateControl.GpuCoreClockOffset => "CORE",
                PerformanceLabCandidateControl.GpuMemoryClockOffset => "MEM",
                PerformanceLabCandidateControl.PowerLimit => "POWER",
                PerformanceLabCandidateControl.CpuPackagePowerTracking => "CPU_PPT",
                PerformanceLabCandidateControl.CpuThermalDesignCurrent => "CPU_TDC",
                PerformanceLabCandidateControl.CpuElectricalDesignCurrent => "CPU_EDC",
                _ => throw new ArgumentOutOfRangeException(nameof(control))
            };
            // Challenge ids always come from Guid "N" strings of 32 characters, so this slice
            // cannot run short.
            var suffix = challengeId[..8].ToUpperInvariant();
            // Invariant culture keeps '.' as the decimal separator, and "0.########" drops
            // trailing zeros with up to 8 decimals, so 2.50 prints as "2.5".
            return string.Create(CultureInfo.InvariantCulture,
                $"ECRIRE-{safePrefix}-{baseline:0.########}-{target:0.########}-{suffix}");
        }

        /// <summary>
        /// Compares raw bits, so 0.0 and -0.0 differ and identical NaN bit patterns compare equal,
        /// unlike ==.
        /// </summary>
        private static bool Same(double left, double right)
            => BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

        /// <summary>
        /// Reports the innermost exception as "TypeName: message".
        /// </summary>
        private static string Describe(Exception exception)
        {
            var baseException = exception.GetBaseException();
            return baseException.GetType().Name + ": " + baseException.Message;
        }

        /// <summary>
        /// Snapshot of everything the preview saw; Execute compares the current state against it
        /// before writing and uses its Tuning for the apply.
        /// </summary>
        private sealed record PendingChallenge(
            string ChallengeId, string ConfirmationText, string ProfileId,
            string HardwareFingerprint, string CapabilityFingerprint,
            string ProviderName, string DeviceId, PerformanceLabCandidateControl Control,
            double BaselineValue, double TargetValue, double SoftwareQuantum,
            SentinelValidatedTuning Tuning);
    }
}
