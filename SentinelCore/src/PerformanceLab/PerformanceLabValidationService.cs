/*
 * Runs a GameBoost tuning profile through a staged validation lifecycle that is stored as a list
 * of sessions. The stages are: prepare or recalibrate, capture a read-only baseline, turn it into
 * a no-op baseline candidate, and gather thermal and stability evidence until BaselineVerified.
 * From a verified baseline, an explicit changed-value candidate is planned or prepared, applied
 * through the tuning transaction engine, measured, restored, and finally promoted into the profile
 * store. Each public operation reloads sessions and profiles under one shared lock, checks the
 * stage and bound profile, and saves the whole list with one session appended or replaced.
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// No session state is kept in memory: every call rereads the store, so the persisted list is what
/// carries the lifecycle from one call to the next.
/// </summary>
public sealed class PerformanceLabValidationService
{
    /// <summary>
    /// Stamped on every session this service creates, whether a preparation, a recalibration or an
    /// explicit candidate.
    /// </summary>
    public const int ValidationSchemaVersion = 1;

    private readonly SentinelProfileService _profiles;
    private readonly IGameBoostTuningProvider _provider;
    private readonly PerformanceLabStore _store;
    /// <summary>
    /// Clock source. Session timestamps are normalized with ToUniversalTime before use;
    /// ResetGameBoostProfile passes the raw value on to the profile service.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Optional. Methods that apply, end or cancel a changed-value transaction fail at once when it
    /// is null. ResetGameBoostProfile only skips its hardware restore step through the
    /// null-conditional.
    /// </summary>
    private readonly GameBoostTuningSessionEngine? _tuningTransactions;
    /// <summary>
    /// Optional live readings, used only by PrepareGameBoostValidation when no profile is eligible.
    /// Each reading, possibly null, is handed to the matching heal method on the profile service.
    /// </summary>
    private readonly Func<double?>? _currentGpuTemperatureProbe;
    private readonly Func<double?>? _currentCpuFrequencyProbe;
    /// <summary>
    /// Serializes every load, check and save cycle in this instance. Load and the argument checks
    /// of the public methods run outside it.
    /// </summary>
    private readonly object _sync = new();

    public PerformanceLabValidationService(
        SentinelProfileService profiles,
        IGameBoostTuningProvider provider,
        PerformanceLabStore? store = null,
        Func<DateTime>? utcNow = null,
        GameBoostTuningSessionEngine? tuningTransactions = null,
        Func<double?>? currentGpuTemperatureProbe = null,
        Func<double?>? currentCpuFrequencyProbe = null)
    {
        // Profiles and provider are mandatory. The store defaults to a parameterless
        // PerformanceLabStore and the clock defaults to DateTime.UtcNow.
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _store = store ?? new PerformanceLabStore();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _tuningTransactions = tuningTransactions;
        _currentGpuTemperatureProbe = currentGpuTemperatureProbe;
        _currentCpuFrequencyProbe = currentCpuFrequencyProbe;
    }

    /// <summary>
    /// Reads the store directly, without the lock and without rewriting stale sessions.
    /// RecoverInterruptedSessions is the variant that also marks interrupted sessions.
    /// </summary>
    public PerformanceLabLoadResult Load() => _store.Load();

    public PerformanceLabOperationResult PrepareGameBoostValidation()
    {
        lock (_sync)
        {
            var profilesResult = _profiles.LoadProfiles();
            // A non-Valid profile store ends preparation, and its warning becomes the error text.
            if (profilesResult.Status != SentinelProfileStoreStatus.Valid)
            {
                return Failure("Aucun magasin de profils valide n'est disponible.", profilesResult.Warning);
            }

            // Picks the most recently updated eligible profile. OrderByDescending is stable, so on
            // equal timestamps the one earlier in store order wins.
            var profile = profilesResult.Profiles
                .Where(IsEligibleGameBoost)
                .OrderByDescending(static candidate => candidate.UpdatedAtUtc)
                .FirstOrDefault();
            // First fallback when nothing is eligible: a live GPU temperature reading goes to the
            // thermal-telemetry heal. The profiles are reloaded and selection is rerun only when
            // the heal returns a non-null result.
            if (profile is null && _currentGpuTemperatureProbe is not null)
            {
                var healed = _profiles.TryHealUnavailableGameBoostThermalTelemetry(_currentGpuTemperatureProbe());
                if (healed is not null)
                {
                    profilesResult = _profiles.LoadProfiles();
                    profile = profilesResult.Profiles
                        .Where(IsEligibleGameBoost)
                        .OrderByDescending(static candidate => candidate.UpdatedAtUtc)
                        .FirstOrDefault();
                }
            }
            // Second fallback, tried only if the thermal attempt left no eligible profile. It
            // works the same way with a CPU frequency reading and the clock-telemetry heal.
            if (profile is null && _currentCpuFrequencyProbe is not null)
            {
                var healed = _profiles.TryHealUnavailableGameBoostClockTelemetry(_currentCpuFrequencyProbe());
                if (healed is not null)
                {
                    profilesResult = _profiles.LoadProfiles();
                    profile = profilesResult.Profiles
                        .Where(IsEligibleGameBoost)
                        .OrderByDescending(static candidate => candidate.UpdatedAtUtc)
                        .FirstOrDefault();
                }
            }
            if (profile is null)
            {
                return Failure("Aucun profil GameBoost RequiresValidation eligible.");
            }

            var loaded = _store.Load();
            // Only Invalid is refused. Any other non-Valid store status still lets a first session
            // be created from whatever loaded.Sessions holds, whereas the later stage methods
            // require Valid.
            if (loaded.Status == PerformanceLabStoreStatus.Invalid)
            {
                return Failure("Le magasin Performance Lab est invalide.", loaded.Warning);
            }

            // Repeated preparation is idempotent. A normal session for the same profile (ids
            // compared case-insensitively) that is neither terminal nor awaiting recovery is
            // returned instead of a second one; the newest wins.
            var existing = loaded.Sessions
                .Where(session => string.Equals(session.ProfileId, profile.Id, StringComparison.OrdinalIgnoreCase)
                    && !session.IsRecalibration
                    && !session.IsTerminal
                    && !session.RequiresRecovery)
                .OrderByDescending(static session => session.UpdatedAtUtc)
                .FirstOrDefault();
            if (existing is not null)
            {
                return new PerformanceLabOperationResult(true, existing, "Session Performance Lab existante reutilisee.");
            }

            var now = _utcNow().ToUniversalTime();
            // The fingerprints cannot be blank here, because IsEligibleGameBoost rejects blank
            // ones. They are frozen into the session so later steps can detect hardware or
            // capability drift against the profile.
            var session = new PerformanceLabValidationSession(
                Guid.NewGuid().ToString("N"),
                profile.Id,
                profile.CreatedForHardwareFingerprint!,
                profile.CreatedForCapabilityFingerprint!,
                _provider.Name,
                ValidationSchemaVersion,
                now,
                now,
                PerformanceLabValidationStage.Prepared,
                Reason: "Session preparee. Aucune valeur de tuning n'a ete generee.");
            // The new session is appended to the full list and saved. It is reported only once
            // persisted; otherwise the store error is returned.
            var sessions = loaded.Sessions.Append(session).ToArray();
            var saved = _store.Save(sessions);
            return saved.Success
                ? new PerformanceLabOperationResult(true, session, "Session Performance Lab preparee sans ecriture materielle.")
                : Failure("Impossible de persister la session Performance Lab.", saved.Error);
        }
    }

    /// <summary>
    /// Cree une session de recalibration pour le profil GameBoost Validated eligible
    /// le plus recent. Distincte de <see cref="PrepareGameBoostValidation"/> : le
    /// tuning deja valide reste actif tant qu'aucun nouveau tuning n'est promu.
    /// </summary>
    public PerformanceLabOperationResult PrepareGameBoostRecalibration()
    {
        lock (_sync)
        {
            var profilesResult = _profiles.LoadProfiles();
            if (profilesResult.Status != SentinelProfileStoreStatus.Valid)
            {
                return Failure("Aucun magasin de profils valide n'est disponible.", profilesResult.Warning);
            }

            // Uses the Validated-only predicate, so this method and PrepareGameBoostValidation
            // never select the same profile. There are no telemetry heal fallbacks on this path.
            var profile = profilesResult.Profiles
                .Where(IsEligibleGameBoostRecalibration)
                .OrderByDescending(static candidate => candidate.UpdatedAtUtc)
                .FirstOrDefault();
            if (profile is null)
            {
                return Failure("Aucun profil GameBoost Validated eligible a la recalibration.");
            }

            var loaded = _store.Load();
            if (loaded.Status == PerformanceLabStoreStatus.Invalid)
            {
                return Failure("Le magasin Performance Lab est invalide.", loaded.Warning);
            }

            // Reuse looks only at recalibration sessions. A pending normal session and a pending
            // recalibration session for the same profile id are therefore tracked separately.
            var existing = loaded.Sessions
                .Where(session => string.Equals(session.ProfileId, profile.Id, StringComparison.OrdinalIgnoreCase)
                    && session.IsRecalibration
                    && !session.IsTerminal
                    && !session.RequiresRecovery)
                .OrderByDescending(static session => session.UpdatedAtUtc)
                .FirstOrDefault();
            if (existing is not null)
            {
                return new PerformanceLabOperationResult(true, existing, "Session de recalibration Performance Lab existante reutilisee.");
            }

            var now = _utcNow().ToUniversalTime();
            // Same record as a normal preparation except for IsRecalibration. That flag later
            // selects the Validated eligibility predicate and is passed to the transaction engine
            // and to promotion.
            var session = new PerformanceLabValidationSession(
                Guid.NewGuid().ToString("N"),
                profile.Id,
                profile.CreatedForHardwareFingerprint!,
                profile.CreatedForCapabilityFingerprint!,
                _provider.Name,
                ValidationSchemaVersion,
                now,
                now,
                PerformanceLabValidationStage.Prepared,
                Reason: "Session de recalibration preparee a partir du profil GameBoost Validated actuel. Aucune valeur de tuning n'a ete generee ; le tuning deja valide reste actif et n'est jamais retire tant qu'aucun nouveau tuning n'est promu.")
            {
                IsRecalibration = true
            };
            var sessions = loaded.Sessions.Append(session).ToArray();
            var saved = _store.Save(sessions);
            return saved.Success
                ? new PerformanceLabOperationResult(true, session, "Session de recalibration Performance Lab preparee sans ecriture materielle.")
                : Failure("Impossible de persister la session de recalibration Performance Lab.", saved.Error);
        }
    }

    public PerformanceLabOperationResult ResetGameBoostProfile()
    {
        lock (_sync)
        {
            var profilesResult = _profiles.LoadProfiles();
            if (profilesResult.Status != SentinelProfileStoreStatus.Valid)
            {
                return Failure("Aucun magasin de profils valide n'est disponible.", profilesResult.Warning);
            }

            // With no Validated GameBoost profile there is nothing to reset. This counts as
            // success and no session is involved.
            if (!profilesResult.Profiles.Any(profile =>
                profile.Type == SentinelProfileType.GameBoost
                && profile.Status == SentinelProfileStatus.Validated))
            {
                return new PerformanceLabOperationResult(
                    true,
                    null,
                    "Le profil GameBoost est deja aux reglages par defaut : aucun tuning a retirer.");
            }

            // When the engine reports modified hardware, the transaction is ended first. The
            // profile is reset only if the restore is confirmed, so a profile is never cleared
            // while the hardware is still left modified.
            if (_tuningTransactions?.GetState().IsHardwareCurrentlyModified is true)
            {
                var transactionState = _tuningTransactions.EndSession();
                if (!transactionState.Restored)
                {
                    // The error prefers the engine's error and falls back to its reason.
                    return Failure("Restauration du materiel GameBoost non confirmee : le profil n'a pas ete reinitialise.", transactionState.Error ?? transactionState.Reason);
                }
            }

            // The reset is delegated to the profile service; only its SaveResult decides success.
            var saved = _profiles.ResetGameBoostTuning(_utcNow());
            if (!saved.SaveResult.Success)
            {
                return Failure("Impossible de reinitialiser le profil GameBoost.", saved.SaveResult.Error);
            }

            return new PerformanceLabOperationResult(
                true,
                null,
                "Profil GameBoost reinitialise : aucun reglage GPU/CPU ne sera applique tant qu'une nouvelle calibration n'est pas validee.");
        }
    }

    public PerformanceLabOperationResult CaptureBaseline(string sessionId)
    {
        // The blank id check runs before the lock; every other precondition is evaluated under it.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Failure("Identifiant de session Performance Lab obligatoire.");
        }

        lock (_sync)
        {
            var loaded = _store.Load();
            // Requires a Valid store, which is stricter than the preparation methods.
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                return Failure("Aucune session Performance Lab valide n'est disponible.", loaded.Warning);
            }

            var session = loaded.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase));
            if (session is null)
            {
                return Failure("Session Performance Lab introuvable.");
            }

            // Calling again after a successful capture returns the stored session unchanged.
            if (session.Stage == PerformanceLabValidationStage.BaselineCaptured && session.Baseline is not null)
            {
                return new PerformanceLabOperationResult(true, session, "Baseline deja capturee.");
            }

            // Every other stage, including later ones, is refused, so a baseline is captured only
            // from Prepared.
            if (session.Stage != PerformanceLabValidationStage.Prepared)
            {
                return Failure($"Capture refusee au stade {session.Stage}.");
            }

            var profilesResult = _profiles.LoadProfiles();
            if (profilesResult.Status != SentinelProfileStoreStatus.Valid)
            {
                return Failure("Profils illisibles pendant la capture baseline.", profilesResult.Warning);
            }

            var profile = profilesResult.Profiles.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, session.ProfileId, StringComparison.OrdinalIgnoreCase));
            // Eligibility is rechecked with the predicate that matches the session kind, because
            // the profile may have been validated, reset or removed since preparation.
            if (profile is null || !IsEligibleGameBoostForSession(profile, session.IsRecalibration))
            {
                return Failure("Le profil GameBoost n'est plus eligible a la validation.");
            }

            // Fingerprints are compared ordinally, unlike the case-insensitive ids. Any difference
            // since preparation blocks the capture.
            if (!string.Equals(profile.CreatedForHardwareFingerprint, session.CreatedForHardwareFingerprint, StringComparison.Ordinal)
                || !string.Equals(profile.CreatedForCapabilityFingerprint, session.CreatedForCapabilityFingerprint, StringComparison.Ordinal))
            {
                return Failure("Le profil ou ses capacites materiels ont change depuis la preparation.");
            }

            // A baseline needs the discovery interface. Only its descriptor is read; nothing is
            // written to hardware.
            if (_provider is not IGameBoostTuningDiscoveryProvider discoveryProvider)
            {
                return Failure("Le provider ne fournit pas de surface de decouverte read-only.");
            }

            var descriptor = discoveryProvider.Descriptor;
            // The descriptor counts only if it is initialized and carries both a device id and a
            // device name.
            if (!descriptor.IsInitialized || string.IsNullOrWhiteSpace(descriptor.DeviceId) || string.IsNullOrWhiteSpace(descriptor.DeviceName))
            {
                return Failure("Le provider materiel n'est pas initialise de facon fiable.");
            }

            // At least one of the eight read capabilities must be Readable, or there would be
            // nothing to snapshot.
            if (!HasAnyReadableCapability(descriptor.ReadCapabilities))
            {
                return Failure("Aucune capacite de tuning lisible n'est disponible pour etablir la baseline.");
            }

            var updatedAt = _utcNow().ToUniversalTime();
            // The live descriptor becomes the session's Baseline. The provider name is refreshed,
            // and any earlier error is cleared.
            var updated = session with
            {
                ProviderName = _provider.Name,
                UpdatedAtUtc = updatedAt,
                Stage = PerformanceLabValidationStage.BaselineCaptured,
                Baseline = descriptor,
                HardwareWriteOccurred = false,
                Reason = "Baseline provider capturee en lecture seule. Aucun tuning n'a ete applique.",
                Error = null
            };
            return PersistReplacement(loaded.Sessions, updated, "Baseline Performance Lab capturee en lecture seule.");
        }
    }

    public PerformanceLabOperationResult PrepareBaselineCandidate(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session Performance Lab obligatoire.");
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null) return Failure("Session Performance Lab introuvable.");
            // Calling again once CandidateReady with a candidate returns the stored session.
            if (session.Stage == PerformanceLabValidationStage.CandidateReady && session.Candidate is not null)
                return new PerformanceLabOperationResult(true, session, "Candidat baseline deja prepare.");
            if (session.Stage != PerformanceLabValidationStage.BaselineCaptured || session.Baseline is null)
                return Failure($"Preparation candidat refusee au stade {session.Stage}.");
            // Applies the same bound-profile checks as CaptureBaseline: profile present, still
            // eligible for the session kind, and fingerprints unchanged.
            if (!TryValidateBoundProfile(session, out var profileReason)) return Failure(profileReason);
            if (_provider is not IGameBoostTuningDiscoveryProvider discoveryProvider)
                return Failure("Le provider courant ne fournit pas de descriptor read-only.");
            var descriptor = discoveryProvider.Descriptor;
            // The live device must still be initialized and have the same device id as the
            // baseline; ids are compared case-insensitively.
            if (!descriptor.IsInitialized || !string.Equals(descriptor.DeviceId, session.Baseline.DeviceId, StringComparison.OrdinalIgnoreCase))
                return Failure("Le provider ou le GPU a change depuis la baseline.");
            var now = _utcNow().ToUniversalTime();
            // The candidate is built twice, once from the stored baseline and once from the live
            // descriptor, and both must yield the same tuning. Any control value that moved since
            // capture therefore forces a new baseline. Only the stored-baseline build is kept.
            var built = PerformanceLabCandidateBuilder.BuildBaseline(session.Baseline, now);
            if (!built.Success || built.Candidate is null) return Failure(built.Reason);
            var providerBuilt = PerformanceLabCandidateBuilder.BuildBaseline(descriptor, now);
            if (!providerBuilt.Success || providerBuilt.Candidate is null
                || !PerformanceLabCandidateBuilder.SameTuning(built.Candidate.Tuning, providerBuilt.Candidate.Tuning))
                return Failure("Les controles provider ont change depuis la baseline. Une nouvelle baseline read-only est requise.");
            // Even the no-op baseline tuning must pass the provider's CheckSupport.
            var support = _provider.CheckSupport(built.Candidate.Tuning);
            if (!support.IsSupported) return Failure("Le provider refuse le candidat baseline.", support.Error ?? support.Reason);
            // The candidate's ProviderName is set from the baseline's Vendor, not from
            // _provider.Name, and its DeviceId from the baseline snapshot.
            var candidate = built.Candidate with {ProviderName = session.Baseline.Vendor, DeviceId = session.Baseline.DeviceId};
            // Evidence is cleared so that collection starts fresh from this candidate.
            var updated = session with
            {
                UpdatedAtUtc = now,
                Stage = PerformanceLabValidationStage.CandidateReady,
                Candidate = candidate,
                Evidence = null,
                HardwareWriteOccurred = false,
                Reason = "Candidat exact-current pret. Aucun delta et aucune ecriture materielle.",
                Error = null
            };
            return PersistReplacement(loaded.Sessions, updated, "Candidat baseline exact-current prepare sans ecriture.");
        }
    }

    public PerformanceLabOperationResult StartBaselineEvidence(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session Performance Lab obligatoire.");
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null) return Failure("Session Performance Lab introuvable.");
            // Calling again while a no-op baseline is already Testing returns the stored session.
            if (session.Stage == PerformanceLabValidationStage.Testing && session.Candidate?.IsNoOpBaseline == true)
                return new PerformanceLabOperationResult(true, session, "Collecte evidence baseline deja active.");
            // Only the no-op baseline candidate, with no recorded write, can enter Testing this
            // way. Explicit candidates reach Testing only through
            // StartExplicitCandidateValidation.
            if (session.Stage != PerformanceLabValidationStage.CandidateReady || session.Candidate?.IsNoOpBaseline != true || session.HardwareWriteOccurred)
                return Failure("La collecte V1B exige un candidat baseline no-op sans ecriture.");
            if (!TryValidateBoundProfile(session, out var profileReason)) return Failure(profileReason);
            // UpdatedAtUtc set here becomes the start of the evidence window that the runtime
            // collection and completion methods read.
            var updated = session with
            {
                UpdatedAtUtc = _utcNow().ToUniversalTime(),
                Stage = PerformanceLabValidationStage.Testing,
                Evidence = null,
                Reason = "Collecte d'evidence baseline demarree. Aucun tuning materiel n'est applique.",
                Error = null
            };
            return PersistReplacement(loaded.Sessions, updated, "Collecte d'evidence baseline demarree.");
        }
    }

    public PerformanceLabRuntimeTelemetryResult CollectRuntimeEvidence(string sessionId, IPerformanceLabTelemetrySource source)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            // Failures raised before a session is found carry DateTime.MinValue for both window
            // bounds.
            return PerformanceLabRuntimeTelemetryResult.Failure(DateTime.MinValue, DateTime.MinValue, "Identifiant de session Performance Lab obligatoire.");
        }
        // A null source throws instead of returning a failure, and this is checked only after the
        // id check.
        ArgumentNullException.ThrowIfNull(source);
        // Read-only: nothing is saved on any path, so the session is left exactly as found.
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                return PerformanceLabRuntimeTelemetryResult.Failure(DateTime.MinValue, DateTime.MinValue, "Magasin Performance Lab indisponible.", loaded.Warning);
            }
            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null)
            {
                return PerformanceLabRuntimeTelemetryResult.Failure(DateTime.MinValue, DateTime.MinValue, "Session Performance Lab introuvable.");
            }
            if (session.Stage != PerformanceLabValidationStage.Testing || session.Candidate?.IsNoOpBaseline != true || session.HardwareWriteOccurred)
            {
                return PerformanceLabRuntimeTelemetryResult.Failure(session.UpdatedAtUtc, session.UpdatedAtUtc, "Collecte runtime V1C refusee : session baseline Testing sans write attendue.");
            }
            if (!TryValidateBoundProfile(session, out var profileReason))
            {
                return PerformanceLabRuntimeTelemetryResult.Failure(session.UpdatedAtUtc, session.UpdatedAtUtc, profileReason);
            }
            var collectedAt = _utcNow().ToUniversalTime();
            // The window must have positive length. If the clock still equals or precedes the
            // session's last update, nothing is collected.
            if (collectedAt <= session.UpdatedAtUtc.ToUniversalTime())
            {
                return PerformanceLabRuntimeTelemetryResult.Failure(session.UpdatedAtUtc.ToUniversalTime(), collectedAt, "Aucune duree de collecte runtime n'est encore disponible.");
            }
            // The window runs from the last session update to now. Source failures are returned
            // unchanged.
            var result = source.Collect(session.UpdatedAtUtc.ToUniversalTime(), collectedAt);
            if (!result.Success)
            {
                return result;
            }
            // A successful collection is reported with StabilityEvidenceAvailable forced to false
            // and an extra sentence on the reason, so it can never stand in for stability proof.
            return result with
            {
                StabilityEvidenceAvailable = false,
                Reason = result.Reason + " La preuve de stabilite reste volontairement indisponible en V1C."
            };
        }
    }

    public PerformanceLabOperationResult CompleteRuntimeBaselineValidation(
        string sessionId,
        IPerformanceLabTelemetrySource telemetrySource,
        IPerformanceLabStabilitySource stabilitySource,
        PerformanceLabThermalGuardrails guardrails,
        string? workloadExecutableName = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Failure("Identifiant de session Performance Lab obligatoire.");
        }
        // Null sources or guardrails throw after the id check and before the lock.
        ArgumentNullException.ThrowIfNull(telemetrySource);
        ArgumentNullException.ThrowIfNull(stabilitySource);
        ArgumentNullException.ThrowIfNull(guardrails);

        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            }

            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null)
            {
                return Failure("Session Performance Lab introuvable.");
            }

            if (session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != true
                || session.HardwareWriteOccurred)
            {
                return Failure("Validation runtime V1D exige une session baseline Testing sans write.");
            }

            if (!TryValidateBoundProfile(session, out var profileReason))
            {
                return Failure(profileReason);
            }

            // The window starts at the session's last update, which StartBaselineEvidence or a
            // passing CompleteBaselineEvidence set, and ends now.
            var appliedAt = session.UpdatedAtUtc.ToUniversalTime();
            var completedAt = _utcNow().ToUniversalTime();
            if (completedAt <= appliedAt)
            {
                return Failure("Aucune duree de validation runtime n'est encore disponible.");
            }

            // Unavailable telemetry or stability evidence returns a failure without saving. The
            // session stays in Testing and can be completed later.
            var telemetry = telemetrySource.Collect(appliedAt, completedAt);
            if (!telemetry.Success)
            {
                return Failure(telemetry.Reason, telemetry.Error);
            }

            var stability = stabilitySource.Collect(appliedAt, completedAt, workloadExecutableName);
            if (!stability.EvidenceAvailable)
            {
                return Failure("La preuve de stabilite Windows n'est pas disponible.", stability.Error ?? stability.Reason);
            }

            var observations = telemetry.Observations.Select((observation, index) =>
                observation with
                {
                    StabilityFailureObserved = stability.FailureObserved && index == telemetry.Observations.Count - 1
                }).ToArray();
            var evidence = PerformanceLabEvidenceEvaluator.Evaluate(observations, guardrails, completedAt);
            // Success needs both an evaluator pass and no stability failure. The outcome,
            // BaselineVerified or Failed, is saved in both cases, and a failure reason joins the
            // evidence reason with the stability reason.
            var success = evidence.Passed && !stability.FailureObserved;
            var updated = session with
            {
                UpdatedAtUtc = completedAt,
                Stage = success ? PerformanceLabValidationStage.BaselineVerified : PerformanceLabValidationStage.Failed,
                Evidence = evidence,
                StabilityEvidence = stability,
                HardwareWriteOccurred = false,
                Reason = success
                    ? "Baseline no-op verifiee avec telemetrie Sentinel et preuves de stabilite Windows. Le profil GameBoost reste RequiresValidation."
                    : "Validation baseline refusee : " + evidence.Reason + (stability.FailureObserved ? " | " + stability.Reason : string.Empty),
                Error = null
            };
            return PersistReplacement(loaded.Sessions, updated, success
                ? "Baseline V1D verifiee avec preuves runtime reelles."
                : "Baseline V1D refusee par les preuves runtime.");
        }
    }

    public PerformanceLabOperationResult CompleteBaselineEvidence(
        string sessionId,
        IReadOnlyList<PerformanceLabThermalObservation> observations,
        PerformanceLabThermalGuardrails guardrails)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session Performance Lab obligatoire.");
        // A null observation list or null guardrails throws after the id check.
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(guardrails);
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null) return Failure("Session Performance Lab introuvable.");
            if (session.Stage != PerformanceLabValidationStage.Testing || session.Candidate?.IsNoOpBaseline != true || session.HardwareWriteOccurred)
                return Failure("Evaluation V1B refusee : session baseline Testing attendue.");
            if (!TryValidateBoundProfile(session, out var profileReason)) return Failure(profileReason);
            var completedAt = _utcNow().ToUniversalTime();
            // Evaluates caller-supplied observations without any stability source. A pass keeps
            // the session in Testing and only moves UpdatedAtUtc forward, because BaselineVerified
            // is reached only through CompleteRuntimeBaselineValidation. A fail moves the session
            // to Failed.
            var evidence = PerformanceLabEvidenceEvaluator.Evaluate(observations, guardrails, completedAt);
            var updated = session with
            {
                UpdatedAtUtc = completedAt,
                Stage = evidence.Passed ? PerformanceLabValidationStage.Testing : PerformanceLabValidationStage.Failed,
                Evidence = evidence,
                StabilityEvidence = null,
                HardwareWriteOccurred = false,
                Reason = evidence.Passed ? "Evidence thermique baseline validee. La preuve de stabilite V1D reste obligatoire avant BaselineVerified." : evidence.Reason,
                Error = null
            };
            return PersistReplacement(loaded.Sessions, updated,
                evidence.Passed ? "Evidence thermique baseline conservee ; stabilite V1D encore requise." : "Evidence baseline V1B terminee avec echec de validation.");
        }
    }

    public PerformanceLabCandidatePlanResult PlanInitialCandidates(string baselineSessionId)
    {
        if (string.IsNullOrWhiteSpace(baselineSessionId))
        {
            // Plan failures carry the provider name and, where known, a device id for the caller.
            return PerformanceLabCandidatePlanResult.Failure(_provider.Name, null, "Identifiant de baseline obligatoire.");
        }
        // Planning saves nothing and performs no hardware write. The store and the profiles are
        // only read.
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                return PerformanceLabCandidatePlanResult.Failure(_provider.Name, null, "Magasin Performance Lab indisponible.", loaded.Warning);
            }

            var baseline = FindSession(loaded.Sessions, baselineSessionId);
            // Clean baseline means: BaselineVerified, a no-op candidate, passed evidence,
            // stability evidence available without failure, and no write. PrepareExplicitCandidate
            // repeats the same check.
            if (baseline is null || baseline.Stage != PerformanceLabValidationStage.BaselineVerified
                || baseline.Candidate?.IsNoOpBaseline != true || baseline.Evidence?.Passed != true
                || baseline.StabilityEvidence?.EvidenceAvailable != true || baseline.StabilityEvidence.FailureObserved
                || baseline.HardwareWriteOccurred)
            {
                return PerformanceLabCandidatePlanResult.Failure(
                    _provider.Name,
                    baseline?.Baseline?.DeviceId,
                    "Une baseline BaselineVerified propre est obligatoire pour planifier.");
            }

            if (!TryValidateBoundProfile(baseline, out var profileReason))
            {
                return PerformanceLabCandidatePlanResult.Failure(_provider.Name, baseline.Baseline?.DeviceId, profileReason);
            }

            if (_provider is not IGameBoostTuningDiscoveryProvider discoveryProvider)
            {
                return PerformanceLabCandidatePlanResult.Failure(_provider.Name, baseline.Baseline?.DeviceId, "Le provider ne fournit pas de descriptor read-only.");
            }
            var descriptor = discoveryProvider.Descriptor;
            // The live provider must still be initialized and report the baseline's device id,
            // compared case-insensitively.
            if (!descriptor.IsInitialized || !string.Equals(descriptor.DeviceId, baseline.Baseline?.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return PerformanceLabCandidatePlanResult.Failure(_provider.Name, descriptor.DeviceId, "Le provider/GPU courant ne correspond plus a la baseline.");
            }

            var now = _utcNow().ToUniversalTime();
            // Rebuilding the no-op tuning from the live descriptor and comparing it to the
            // verified one catches any provider value that drifted after verification.
            // baseline.Candidate is non-null here because the IsNoOpBaseline check above passed.
            var rebuiltBaseline = PerformanceLabCandidateBuilder.BuildBaseline(descriptor, now);
            if (!rebuiltBaseline.Success
                || rebuiltBaseline.Candidate is null
                || !PerformanceLabCandidateBuilder.SameTuning(baseline.Candidate.Tuning, rebuiltBaseline.Candidate.Tuning))
            {
                return PerformanceLabCandidatePlanResult.Failure(
                    _provider.Name,
                    descriptor.DeviceId,
                    "Les valeurs provider ont change depuis BaselineVerified. Nouvelle baseline requise.");
            }

            // A planner failure is returned as it is, rejections included.
            var planned = PerformanceLabCandidatePlanner.PlanInitial(_provider.Name, descriptor, now);
            if (!planned.Success) return planned;

            // Each planned candidate is kept only if CheckSupport accepts it. Refusals and
            // exceptions are appended to the planner's own rejections, so one throwing candidate
            // does not stop the rest.
            var accepted = new List<PerformanceLabPlannedCandidate>();
            var rejected = planned.Rejections.ToList();
            foreach (var candidate in planned.Candidates)
            {
                try
                {
                    var support = _provider.CheckSupport(candidate.Tuning);
                    if (support.IsSupported) accepted.Add(candidate);
                    else rejected.Add($"{candidate.Control}: provider refuse le candidat ({support.Reason}).");
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps to the innermost exception, whose type and message
                    // are recorded.
                    var root = ex.GetBaseException();
                    rejected.Add($"{candidate.Control}: CheckSupport exception {root.GetType().Name}: {root.Message}");
                }
            }
            // Success means at least one candidate was accepted. For example, three planned, one
            // refused and one throwing give one accepted candidate, a success result, and two new
            // rejection entries.
            return new PerformanceLabCandidatePlanResult(
                accepted.Count > 0,
                _provider.Name,
                descriptor.DeviceId,
                accepted,
                rejected,
                accepted.Count > 0
                    ? "Candidats V1G quantifies et confirmes par CheckSupport, sans ecriture."
                    : "Aucun candidat V1G n'est writable/supporte par le provider courant.");
        }
    }

    public PerformanceLabOperationResult PrepareExplicitCandidate(
        string baselineSessionId,
        SentinelValidatedTuning tuning,
        string source)
    {
        // A blank source is refused like a blank id. The source is trimmed before it is stored.
        if (string.IsNullOrWhiteSpace(baselineSessionId) || string.IsNullOrWhiteSpace(source))
        {
            return Failure("BaselineSessionId et source candidat sont obligatoires.");
        }
        ArgumentNullException.ThrowIfNull(tuning);
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var baseline = FindSession(loaded.Sessions, baselineSessionId);
            if (baseline is null || baseline.Stage != PerformanceLabValidationStage.BaselineVerified
                || baseline.Candidate?.IsNoOpBaseline != true || baseline.Evidence?.Passed != true
                || baseline.StabilityEvidence?.EvidenceAvailable != true || baseline.StabilityEvidence.FailureObserved
                || baseline.HardwareWriteOccurred)
            {
                return Failure("Une baseline BaselineVerified propre est obligatoire.");
            }
            if (!TryValidateBoundProfile(baseline, out var profileReason)) return Failure(profileReason);
            // The explicit tuning must carry at least one value and must differ from the verified
            // baseline tuning, or there would be nothing to validate.
            if (!PerformanceLabCandidateBuilder.HasExplicitValue(tuning)) return Failure("Le candidat explicite ne contient aucune valeur de tuning.");
            if (PerformanceLabCandidateBuilder.SameTuning(baseline.Candidate.Tuning, tuning))
                return Failure("Le candidat est identique a la baseline exacte ; aucune validation performance n'est possible.");
            // The live provider must expose an initialized descriptor whose device id matches the
            // baseline snapshot, compared case-insensitively.
            if (_provider is not IGameBoostTuningDiscoveryProvider discovery || !discovery.Descriptor.IsInitialized
                || !string.Equals(discovery.Descriptor.DeviceId, baseline.Baseline?.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return Failure("Le provider/GPU courant ne correspond plus a la baseline.");
            }
            var support = _provider.CheckSupport(tuning);
            if (!support.IsSupported) return Failure("Le provider refuse le candidat explicite.", support.Error ?? support.Reason);
            var now = _utcNow().ToUniversalTime();
            // The candidate gets a fresh id and the current time. Vendor and device id are copied
            // from the baseline snapshot, whose non-null status follows from the device id match
            // above.
            var candidate = new PerformanceLabCandidateDefinition(
                Guid.NewGuid().ToString("N"),
                now,
                source.Trim(),
                baseline.Baseline!.Vendor,
                baseline.Baseline.DeviceId,
                tuning,
                false);
            // A new session is appended and the baseline session is left untouched, so one
            // verified baseline can seed several candidates. The new session starts at
            // CandidateReady, links back through BaselineSessionId, and inherits IsRecalibration
            // for later eligibility checks and promotion.
            var session = new PerformanceLabValidationSession(
                Guid.NewGuid().ToString("N"),
                baseline.ProfileId,
                baseline.CreatedForHardwareFingerprint,
                baseline.CreatedForCapabilityFingerprint,
                _provider.Name,
                ValidationSchemaVersion,
                now,
                now,
                PerformanceLabValidationStage.CandidateReady,
                Baseline: baseline.Baseline,
                Reason: "Candidat explicite accepte pour validation transactionnelle. Aucun write encore execute.")
            {
                Candidate = candidate,
                BaselineSessionId = baseline.Id,
                RestoreConfirmed = false,
                IsRecalibration = baseline.IsRecalibration
            };
            var saved = _store.Save(loaded.Sessions.Append(session).ToArray());
            return saved.Success
                ? new PerformanceLabOperationResult(true, session, "Candidat explicite prepare sans ecriture materielle.")
                : Failure("Persistance du candidat explicite impossible.", saved.Error);
        }
    }

    /// <summary>
    /// Applique un candidat explicite via la transaction de tuning journalisee.
    /// Seules les preuves de cette validation peuvent aboutir a une promotion separee.
    /// </summary>
    public PerformanceLabOperationResult StartExplicitCandidateValidation(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session candidat obligatoire.");
        lock (_sync)
        {
            // The engine check runs under the lock, before the store is loaded.
            if (_tuningTransactions is null) return Failure("Moteur transactionnel Performance Lab non configure.");
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            // IsNoOpBaseline != false also holds when Candidate is null, so a missing candidate is
            // refused. AppliedAtUtc must be unset, so a session is applied at most once.
            if (session is null
                || session.Stage != PerformanceLabValidationStage.CandidateReady
                || session.Candidate?.IsNoOpBaseline != false
                || session.HardwareWriteOccurred
                || session.AppliedAtUtc is not null)
            {
                return Failure("Session CandidateReady explicite attendue.");
            }
            // The profile object itself is needed by the engine. It is non-null whenever
            // TryGetBoundProfile returns true.
            if (!TryGetBoundProfile(session, out var profile, out var profileReason)) return Failure(profileReason);
            var transaction = _tuningTransactions.BeginValidationSession(
                profile!,
                session.Candidate.Tuning,
                session.IsRecalibration);
            var now = _utcNow().ToUniversalTime();
            // When the apply is not confirmed, RestoreAttempted is recorded as a hardware write.
            // No write leads to Failed; a write whose restore is confirmed leads to Failed with
            // the write recorded; an unrestored write leads to RecoveryRequired.
            if (!transaction.Applied)
            {
                var transactionWrote = transaction.RestoreAttempted;
                var refused = session with
                {
                    UpdatedAtUtc = now,
                    Stage = transaction.Restored || !transactionWrote
                        ? PerformanceLabValidationStage.Failed
                        : PerformanceLabValidationStage.RecoveryRequired,
                    HardwareWriteOccurred = transactionWrote,
                    AppliedAtUtc = transactionWrote ? now : null,
                    RestoreConfirmed = transaction.Restored,
                    Reason = "Apply candidat non confirme : " + transaction.Reason,
                    Error = transaction.Error
                };
                return PersistReplacement(
                    loaded.Sessions,
                    refused,
                    refused.Stage == PerformanceLabValidationStage.RecoveryRequired
                        ? "Apply candidat incomplet ; recovery requis."
                        : "Candidat refuse ou rollback confirme.");
            }
            // On a confirmed apply, AppliedAtUtc becomes the start of the measurement window, and
            // earlier evidence is cleared.
            var testing = session with
            {
                UpdatedAtUtc = now,
                Stage = PerformanceLabValidationStage.Testing,
                HardwareWriteOccurred = true,
                AppliedAtUtc = now,
                RestoreConfirmed = false,
                Evidence = null,
                StabilityEvidence = null,
                Reason = "Candidat applique par transaction journalisee ; validation runtime en cours.",
                Error = null
            };
            // The Testing record is saved only after the apply. If that save fails, the
            // transaction is ended at once, so hardware is not left modified without a Testing
            // record. The stored session then stays CandidateReady.
            var saved = SaveReplacing(loaded.Sessions, testing);
            if (saved.Success)
            {
                return new PerformanceLabOperationResult(true, testing, "Candidat applique ; Testing transactionnel demarre.");
            }
            var ended = _tuningTransactions.EndSession();
            // The message reports whether that rollback was confirmed. The error prefers the save
            // error over the engine error.
            return Failure(ended.Restored
                ? "Persistance Testing impossible ; rollback exact confirme."
                : "Persistance Testing impossible et restore non confirme ; journal recovery conserve.", saved.Error ?? ended.Error);
        }
    }

    /// <summary>
    /// Mesure, restaure puis clot un candidat explicite. La promotion GameBoost
    /// reste séparée et ne se fait que depuis CandidateVerified avec Restore confirmé.
    /// </summary>
    public PerformanceLabOperationResult CompleteExplicitCandidateValidation(
        string sessionId,
        IPerformanceLabTelemetrySource telemetrySource,
        IPerformanceLabStabilitySource stabilitySource,
        PerformanceLabThermalGuardrails guardrails,
        string? workloadExecutableName = null,
        bool forceFinalize = true)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session candidat obligatoire.");
        ArgumentNullException.ThrowIfNull(telemetrySource);
        ArgumentNullException.ThrowIfNull(stabilitySource);
        ArgumentNullException.ThrowIfNull(guardrails);
        lock (_sync)
        {
            if (_tuningTransactions is null) return Failure("Moteur transactionnel Performance Lab non configure.");
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            // Requires a live transaction: Testing, an explicit candidate, a recorded write, an
            // apply time, and no confirmed restore yet.
            if (session is null || session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != false || !session.HardwareWriteOccurred
                || session.AppliedAtUtc is null || session.RestoreConfirmed)
            {
                return Failure("Session Testing explicite avec transaction active attendue.");
            }
            // The hardware or profile changed while the candidate was live. The transaction is
            // ended before returning, so changed values never outlive an invalid binding. The
            // session record then stores the restore outcome.
            if (!TryValidateBoundProfile(session, out var profileReason))
            {
                var ended = _tuningTransactions.EndSession();
                var invalidated = session with
                {
                    UpdatedAtUtc = _utcNow().ToUniversalTime(),
                    Stage = ended.Restored ? PerformanceLabValidationStage.Failed : PerformanceLabValidationStage.RecoveryRequired,
                    RestoreConfirmed = ended.Restored,
                    Reason = profileReason,
                    Error = ended.Error
                };
                // The save outcome only feeds the error text. The method returns a failure whether
                // or not the invalidated record was saved.
                var invalidatedSaved = SaveReplacing(loaded.Sessions, invalidated);
                return Failure(ended.Restored
                    ? profileReason + " Restore exact confirme."
                    : profileReason + " Restore non confirme.", ended.Error ?? (invalidatedSaved.Success ? null : invalidatedSaved.Error));
            }

            // AppliedAtUtc is non-null here because of the precondition above.
            var appliedAt = session.AppliedAtUtc.Value.ToUniversalTime();
            var completedAt = _utcNow().ToUniversalTime();
            // Both sources are always queried. Their failures do not return early, because the
            // transaction still has to be closed below.
            var telemetry = telemetrySource.Collect(appliedAt, completedAt);
            var stability = stabilitySource.Collect(appliedAt, completedAt, workloadExecutableName);

            PerformanceLabEvidenceSummary? evidence = null;
            if (telemetry.Success && stability.EvidenceAvailable)
            {
                // The stability failure goes onto the last observation, as in the baseline flow.
                // Evidence is computed only when both sources answered, so it stays null
                // otherwise.
                var observations = telemetry.Observations.Select((observation, index) =>
                    observation with
                    {
                        StabilityFailureObserved = stability.FailureObserved && index == telemetry.Observations.Count - 1
                    }).ToArray();
                evidence = PerformanceLabEvidenceEvaluator.Evaluate(observations, guardrails, completedAt);
            }

            // For candidates that PerformanceLabGpuLoadEvidence.Required selects, a GPU load check
            // over the same observations and window is folded in. Overall Passed needs both
            // checks, and the reason switches to the GPU load reason when that check fails.
            if (evidence is not null && PerformanceLabGpuLoadEvidence.Required(session.Candidate))
            {
                var gpuLoadEvidence = PerformanceLabGpuLoadEvidence.Evaluate(telemetry.Observations, guardrails, completedAt, appliedAt);
                evidence = evidence with
                {
                    GpuLoad = gpuLoadEvidence,
                    Passed = evidence.Passed && gpuLoadEvidence.Passed,
                    Reason = gpuLoadEvidence.Passed ? evidence.Reason : gpuLoadEvidence.Reason
                };
            }

            // With forceFinalize false and no stability failure, a missing telemetry or stability
            // answer leaves the transaction live and the session unsaved. Success is returned so
            // the caller can poll again. Once both sources answer, finalization proceeds even with
            // forceFinalize false; a stability failure always finalizes.
            if (!forceFinalize && !stability.FailureObserved)
            {
                if (!telemetry.Success || !stability.EvidenceAvailable)
                {
                    return new PerformanceLabOperationResult(
                        true,
                        session,
                        "Reevaluation finale temporairement indisponible (telemetrie/stabilite) ; nouvelle tentative au prochain sondage, dans les limites du delai deja en vigueur.",
                        telemetry.Error ?? stability.Error);
                }
            }

            // The restore runs before any verdict. An unconfirmed restore overrides the evidence
            // and leads to RecoveryRequired, keeping whatever evidence was gathered.
            var restoreState = _tuningTransactions.EndSession();
            if (!restoreState.Restored)
            {
                var unsafeSession = session with
                {
                    UpdatedAtUtc = completedAt,
                    Stage = PerformanceLabValidationStage.RecoveryRequired,
                    Evidence = evidence,
                    StabilityEvidence = stability.EvidenceAvailable ? stability : null,
                    RestoreConfirmed = false,
                    Reason = "Restore candidat non confirme ; recovery crash/reboot conserve.",
                    Error = restoreState.Error ?? telemetry.Error ?? stability.Error
                };
                return PersistReplacement(loaded.Sessions, unsafeSession, "Restore non confirme ; recovery requis.");
            }

            // After a confirmed restore, all four conditions must hold. For example, evidence that
            // passes together with a stability failure still yields Failed, with the stability
            // refusal reason.
            var success = telemetry.Success
                && stability.EvidenceAvailable
                && !stability.FailureObserved
                && evidence is { Passed: true };
            var updated = session with
            {
                UpdatedAtUtc = completedAt,
                Stage = success ? PerformanceLabValidationStage.CandidateVerified : PerformanceLabValidationStage.Failed,
                Evidence = evidence,
                StabilityEvidence = stability.EvidenceAvailable ? stability : null,
                RestoreConfirmed = true,
                Reason = success
                    ? "Candidat verifie : preuves thermiques/stabilite conformes et restore exact confirme. Promotion profile encore separee." : DescribeRefusalReason(telemetry, stability, evidence),
                Error = success ? null : telemetry.Error ?? stability.Error ?? evidence?.Reason
            };
            // On failure the stored reason doubles as the returned message.
            return PersistReplacement(loaded.Sessions, updated,
                success ? "Candidat V1F verifie ; pret pour promotion explicite." : updated.Reason);
        }
    }

    /// <summary>
    /// Reports the first failing cause in the order telemetry, stability availability, stability
    /// failure, evidence. If telemetry and stability both failed, only the telemetry message
    /// appears. Every message states that restore was confirmed, since the only caller reaches this
    /// after a confirmed restore.
    /// </summary>
    private static string DescribeRefusalReason(
        PerformanceLabRuntimeTelemetryResult telemetry,
        PerformanceLabStabilityEvidenceSummary stability,
        PerformanceLabEvidenceSummary? evidence)
    {
        if (!telemetry.Success)
        {
            return "Candidat refuse : collecte de telemetrie runtime indisponible au moment de la cloture (nouvelle evaluation impossible) ; restore exact confirme.";
        }
        if (!stability.EvidenceAvailable)
        {
            return "Candidat refuse : preuve de stabilite Windows indisponible au moment de la cloture (nouvelle evaluation impossible) ; restore exact confirme.";
        }
        if (stability.FailureObserved)
        {
            return "Candidat refuse : signal de stabilite Windows detecte pendant la fenetre de validation ; restore exact confirme.";
        }
        if (evidence is { Passed: false } && !string.IsNullOrWhiteSpace(evidence.Reason))
        {
            return "Candidat refuse : " + evidence.Reason + " Restore exact confirme.";
        }
        return "Candidat refuse ; restore exact confirme.";
    }

    public PerformanceLabOperationResult CancelExplicitCandidateValidation(string sessionId, string reason)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session candidat obligatoire.");
        lock (_sync)
        {
            if (_tuningTransactions is null) return Failure("Moteur transactionnel Performance Lab non configure.");
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            if (session is null) return Failure("Session Performance Lab introuvable.");
            // Calling again on a session already aborted after a confirmed restore returns it
            // unchanged.
            if (session.Stage == PerformanceLabValidationStage.Aborted && session.HardwareWriteOccurred && session.RestoreConfirmed)
                return new PerformanceLabOperationResult(true, session, "Candidat deja annule et restaure exactement.");
            if (session.Stage != PerformanceLabValidationStage.Testing
                || session.Candidate?.IsNoOpBaseline != false
                || !session.HardwareWriteOccurred
                || session.AppliedAtUtc is null
                || session.RestoreConfirmed)
            {
                return Failure("Annulation changed-value refusee : une session Testing active avec write est attendue.");
            }
            // EndSession takes no session id. The transaction is therefore ended only when exactly
            // one stored session looks like a live changed-value test and that session is this
            // one.
            var activeCandidates = loaded.Sessions.Where(candidate =>
                candidate.Stage == PerformanceLabValidationStage.Testing
                && candidate.Candidate?.IsNoOpBaseline == false
                && candidate.HardwareWriteOccurred
                && candidate.AppliedAtUtc is not null
                && !candidate.RestoreConfirmed).ToArray();
            if (activeCandidates.Length != 1 || !string.Equals(activeCandidates[0].Id, session.Id, StringComparison.OrdinalIgnoreCase))
                return Failure("Annulation refusee : l'unicite de la transaction changed-value active n'est pas prouvee.");
            // The restore outcome decides between Aborted, with the error cleared, and
            // RecoveryRequired, which keeps the engine's error.
            var state = _tuningTransactions.EndSession();
            var updatedAt = _utcNow().ToUniversalTime();
            var cancelled = session with
            {
                UpdatedAtUtc = updatedAt,
                Stage = state.Restored ? PerformanceLabValidationStage.Aborted : PerformanceLabValidationStage.RecoveryRequired,
                RestoreConfirmed = state.Restored,
                Reason = state.Restored
                    ? "Validation changed-value annulee ; Restore exact confirme. Aucune promotion n'est autorisee."
                    : "Annulation demandee mais Restore non confirme ; recovery obligatoire.",
                Error = state.Restored ? null : state.Error
            };
            return PersistReplacement(loaded.Sessions, cancelled,
                state.Restored ? "Candidat annule et restaure exactement." : "Restore d'annulation non confirme ; recovery requis.");
        }
    }

    public PerformanceLabOperationResult PromoteVerifiedCandidate(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Failure("Identifiant de session candidat obligatoire.");
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid) return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            var session = FindSession(loaded.Sessions, sessionId);
            // Rechecks everything CompleteExplicitCandidateValidation recorded, including GPU load
            // evidence when the candidate requires it. Evidence is known to be non-null because of
            // the Passed check before GpuLoad is read.
            if (session is null || session.Stage != PerformanceLabValidationStage.CandidateVerified
                || session.Candidate?.IsNoOpBaseline != false || !session.HardwareWriteOccurred || !session.RestoreConfirmed
                || session.Evidence?.Passed != true || (PerformanceLabGpuLoadEvidence.Required(session.Candidate) && session.Evidence.GpuLoad?.Passed != true)
                || session.StabilityEvidence?.EvidenceAvailable != true || session.StabilityEvidence.FailureObserved)
            {
                return Failure("Seul un candidat CandidateVerified complet peut etre promu.");
            }

            // The profile store receives the exact tested tuning together with the fingerprints
            // frozen in the session. The session becomes Validated only after that save succeeds.
            var saved = _profiles.PromoteValidatedGameBoostTuning(
                session.ProfileId,
                session.CreatedForHardwareFingerprint,
                session.CreatedForCapabilityFingerprint,
                session.Candidate.Tuning,
                _utcNow().ToUniversalTime(),
                session.IsRecalibration);
            if (!saved.SaveResult.Success)
            {
                // The error prefers the save error and falls back to the first profile warning.
                return Failure("Promotion GameBoost impossible.", saved.SaveResult.Error ?? saved.Warnings.FirstOrDefault());
            }
            var promoted = session with
            {
                UpdatedAtUtc = _utcNow().ToUniversalTime(),
                Stage = PerformanceLabValidationStage.Validated,
                Reason = "Candidat Performance Lab valide et profil GameBoost promu avec les valeurs exactes testees.",
                Error = null
            };
            return PersistReplacement(loaded.Sessions, promoted, "Profil GameBoost promu depuis un candidat V1F verifie.");
        }
    }

    public PerformanceLabOperationResult Abort(string sessionId, string? reason)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Failure("Identifiant de session obligatoire.");
        }

        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                return Failure("Magasin Performance Lab indisponible.", loaded.Warning);
            }

            // The lookup is the same case-insensitive id match as FindSession, written inline.
            var session = loaded.Sessions.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase));
            if (session is null)
            {
                return Failure("Session Performance Lab introuvable.");
            }

            // Any session with a recorded write is refused, even after a confirmed restore. Those
            // sessions end through cancellation, completion or recovery instead.
            if (session.HardwareWriteOccurred)
            {
                return Failure("Abandon simple refuse : une ecriture materielle necessiterait d'abord une restauration confirmee.");
            }

            // There is no stage check: any session without a write is rewritten as Aborted. The
            // caller's reason is trimmed, or replaced by a default when blank.
            var aborted = session with
            {
                UpdatedAtUtc = _utcNow().ToUniversalTime(),
                Stage = PerformanceLabValidationStage.Aborted,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Validation interrompue sans ecriture materielle." : reason.Trim(),
                Error = null
            };
            return PersistReplacement(loaded.Sessions, aborted, "Session Performance Lab abandonnee proprement.");
        }
    }

    public PerformanceLabLoadResult RecoverInterruptedSessions()
    {
        lock (_sync)
        {
            var loaded = _store.Load();
            if (loaded.Status != PerformanceLabStoreStatus.Valid)
            {
                // A store that is not Valid is returned untouched, without attempting any rewrite.
                return loaded;
            }

            var now = _utcNow().ToUniversalTime();
            var changed = false;
            // Every session that is not terminal and not already awaiting recovery counts as
            // interrupted. For example, an explicit candidate still in Testing becomes
            // RecoveryRequired, while a Prepared session becomes Aborted.
            var recovered = loaded.Sessions.Select(session =>
            {
                if (session.IsTerminal || session.RequiresRecovery)
                {
                    return session;
                }

                // The flag is captured by the lambda. ToArray forces the whole projection before
                // the flag is read below.
                changed = true;
                return session.HardwareWriteOccurred
                    ? session with
                    {
                        UpdatedAtUtc = now,
                        Stage = PerformanceLabValidationStage.RecoveryRequired,
                        Reason = "Session interrompue apres ecriture materielle : restauration obligatoire avant toute nouvelle validation."
                    }
                    : session with
                    {
                        UpdatedAtUtc = now,
                        Stage = PerformanceLabValidationStage.Aborted,
                        Reason = "Session interrompue detectee au redemarrage. Aucune ecriture materielle n'avait eu lieu."
                    };
            }).ToArray();

            // When nothing changed, no save happens and the original load result is returned.
            if (!changed)
            {
                return loaded;
            }
            var saved = _store.Save(recovered);
            // If the save fails, the result is Invalid with an empty list, so callers never
            // receive sessions that were not persisted.
            return saved.Success
                ? new PerformanceLabLoadResult(PerformanceLabStoreStatus.Valid, recovered, null)
                : new PerformanceLabLoadResult(PerformanceLabStoreStatus.Invalid, Array.Empty<PerformanceLabValidationSession>(), saved.Error);
        }
    }

    private PerformanceLabOperationResult PersistReplacement(
        IReadOnlyList<PerformanceLabValidationSession> existing,
        PerformanceLabValidationSession replacement,
        string successReason)
    {
        // Shared tail of the stage transitions. The caller receives the replacement session only
        // when the save succeeded.
        var saved = SaveReplacing(existing, replacement);
        return saved.Success
            ? new PerformanceLabOperationResult(true, replacement, successReason)
            : Failure("Persistance Performance Lab impossible.", saved.Error);
    }

    /// <summary>
    /// Saves the list with the session of the same id, ignoring case, replaced.
    /// </summary>
    private PerformanceLabSaveResult SaveReplacing(
        IReadOnlyList<PerformanceLabValidationSession> existing,
        PerformanceLabValidationSession replacement) =>
        _store.Save(existing.Select(session =>
            string.Equals(session.Id, replacement.Id, StringComparison.OrdinalIgnoreCase) ? replacement : session).ToArray());

    private bool TryValidateBoundProfile(PerformanceLabValidationSession session, out string reason)
    {
        // Same checks as TryGetBoundProfile, with the profile discarded.
        return TryGetBoundProfile(session, out _, out reason);
    }

    private bool TryGetBoundProfile(PerformanceLabValidationSession session, out SentinelPerformanceProfile? profile, out string reason)
    {
        // Profiles are reloaded on every call. A session stays bound only while its profile
        // exists, meets the predicate for its IsRecalibration flag, and keeps both fingerprints
        // ordinal-equal to those frozen at preparation.
        var profilesResult = _profiles.LoadProfiles();
        if (profilesResult.Status != SentinelProfileStoreStatus.Valid)
        {
            profile = null;
            // The store's own warning is preferred, with a fixed message as fallback.
            reason = profilesResult.Warning ?? "Le magasin de profils est invalide.";
            return false;
        }
        profile = profilesResult.Profiles.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, session.ProfileId, StringComparison.OrdinalIgnoreCase));
        if (profile is null || !IsEligibleGameBoostForSession(profile, session.IsRecalibration))
        {
            reason = "Le profil GameBoost lie n'est plus eligible.";
            return false;
        }
        if (!string.Equals(profile.CreatedForHardwareFingerprint, session.CreatedForHardwareFingerprint, StringComparison.Ordinal)
            || !string.Equals(profile.CreatedForCapabilityFingerprint, session.CreatedForCapabilityFingerprint, StringComparison.Ordinal))
        {
            profile = null;
            reason = "Le hardware ou ses capacites ont change depuis la preparation.";
            return false;
        }
        reason = "Profil lie valide.";
        return true;
    }

    private static PerformanceLabValidationSession? FindSession(
        IReadOnlyList<PerformanceLabValidationSession> sessions,
        string sessionId)
    {
        // The first match wins, and ids are compared case-insensitively.
        return sessions.FirstOrDefault(candidate => string.Equals(candidate.Id, sessionId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsEligibleGameBoost(SentinelPerformanceProfile profile)
    {
        // Eligible for first validation only while the profile and its tuning both require
        // validation, no validated tuning exists yet, thermal and stability monitoring are
        // required, thermal telemetry is supported, and both fingerprints are set.
        return profile.Type == SentinelProfileType.GameBoost
            && profile.Status == SentinelProfileStatus.RequiresValidation
            && profile.TuningDefinition.Status == SentinelTuningStatus.RequiresValidation
            && profile.TuningDefinition.ValidatedTuning is null
            && profile.Requirements.RequiresThermalMonitoring
            && profile.Requirements.RequiresStabilityValidation
            && profile.Capabilities.ThermalTelemetry == Hardware.Checkup.CapabilitySupport.Supported
            && !string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint)
            && !string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint);
    }

    /// <summary>
    /// A distinct eligibility predicate for recalibration: the profile is already
    /// Validated. Kept separate from <see cref="IsEligibleGameBoost"/>
    /// so the normal RequiresValidation validation flow is never loosened.
    /// </summary>
    private static bool IsEligibleGameBoostRecalibration(SentinelPerformanceProfile profile)
    {
        return profile.Type == SentinelProfileType.GameBoost
            && profile.Status == SentinelProfileStatus.Validated
            && profile.TuningDefinition.Status == SentinelTuningStatus.Validated
            && profile.TuningDefinition.ValidatedTuning is not null
            && profile.Requirements.RequiresThermalMonitoring
            && profile.Requirements.RequiresStabilityValidation
            && profile.Capabilities.ThermalTelemetry == Hardware.Checkup.CapabilitySupport.Supported
            && !string.IsNullOrWhiteSpace(profile.CreatedForHardwareFingerprint)
            && !string.IsNullOrWhiteSpace(profile.CreatedForCapabilityFingerprint);
    }

    private static bool IsEligibleGameBoostForSession(SentinelPerformanceProfile profile, bool isRecalibration)
    {
        // Routes to the recalibration predicate for recalibration sessions and to the
        // first-validation predicate otherwise.
        return isRecalibration ? IsEligibleGameBoostRecalibration(profile) : IsEligibleGameBoost(profile);
    }

    private static bool HasAnyReadableCapability(GameBoostTuningReadCapabilities capabilities)
    {
        // True as soon as any one of the eight read capabilities is Readable.
        return capabilities.CoreClock.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.MemoryClock.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.Voltage.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.PowerLimit.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.FanControl.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.CpuPackagePowerTracking.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.CpuThermalDesignCurrent.Status == GameBoostReadCapabilityStatus.Readable
            || capabilities.CpuElectricalDesignCurrent.Status == GameBoostReadCapabilityStatus.Readable;
    }

    private static PerformanceLabOperationResult Failure(string reason, string? error = null)
    {
        // Failure results never carry a session; the optional error travels next to the reason.
        return new PerformanceLabOperationResult(false, null, reason, error);
    }
}
