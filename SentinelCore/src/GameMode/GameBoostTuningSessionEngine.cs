/*
 * Runs a guarded apply-and-restore transaction that writes GameBoost tuning values to hardware
 * through a provider, with all state changes made under one lock. BeginSession (the service's
 * validated profile) and BeginValidationSession (a caller-supplied candidate) follow the same
 * sequence: roll back any unrestored earlier capture, run journal recovery, check provider
 * support, capture the current hardware state, write and re-read a pre-write journal entry, then
 * Apply. If Apply does not report Applied or it throws, RestoreCore rolls the change back at once.
 * EndSession restores the captured snapshot and clears the journal. RecoverPendingState replays a
 * journal entry left on disk, but only when provider, device id, profile and fingerprints all
 * match.
 */
namespace Sentinel.Core.GameMode;

public sealed class GameBoostTuningSessionEngine
{
    /// <summary>
    /// Source of the currently validated GameBoost profile. BeginSession queries it, and
    /// TryGetGpuTuning falls back to it.
    /// </summary>
    private readonly Func<Hardware.Profiles.SentinelPerformanceProfile?> _validatedProfile;
    /// <summary>
    /// Finds a profile by id. TryGetGpuTuning uses it, and journal recovery uses it to find the
    /// profile named in an entry. The two-argument internal constructor passes a lookup that always
    /// returns null.
    /// </summary>
    private readonly Func<string, Hardware.Profiles.SentinelPerformanceProfile?> _profileById;
    /// <summary>
    /// When no provider is given, this falls back to UnsupportedGameBoostTuningProvider.Instance,
    /// so calls on the provider never hit a null reference.
    /// </summary>
    private readonly IGameBoostTuningProvider _provider;
    /// <summary>
    /// Optional. When null, no pre-write journal is written, RestoreCore clears nothing, and
    /// recovery reports NotConfigured.
    /// </summary>
    private readonly GameBoostTuningRecoveryJournal? _recoveryJournal;
    private readonly GameBoostTuningRecoveryCodecRegistry _recoveryCodecs;
    /// <summary>
    /// Guards every mutable field below. All public methods except TryGetGpuTuning read or change
    /// them only while holding this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Pre-write hardware snapshot of the open transaction. A non-null value while _state.Restored
    /// is false means tuning may still be on the hardware, so a new session must restore it first.
    /// </summary>
    private GameBoostTuningSnapshot? _capturedState;
    private GameBoostTuningSessionState _state = GameBoostTuningSessionState.NotRequested;
    /// <summary>
    /// Set only by BeginSession once it has a validated tuning, and before the explicit-value
    /// check. It can therefore hold a tuning that was refused and never applied.
    /// </summary>
    private Hardware.Profiles.SentinelValidatedTuning? _lastRequestedTuning;
    /// <summary>
    /// Matches the no-journal case. The constructor replaces it with NoJournal when a journal is
    /// supplied.
    /// </summary>
    private GameBoostTuningRecoveryResult _recoveryState = new(
        GameBoostTuningRecoveryStatus.NotConfigured, false, false, null, "Journal GameBoost recovery non configure.", null);

    /// <summary>
    /// Both delegates capture profileService, so a null service throws here before any field is
    /// set. Each lookup by id goes through FindProfile, which reloads the profile store.
    /// </summary>
    public GameBoostTuningSessionEngine(
        Hardware.Profiles.SentinelProfileService profileService,
        IGameBoostTuningProvider? provider = null,
        GameBoostTuningRecoveryJournal? recoveryJournal = null,
        GameBoostTuningRecoveryCodecRegistry? recoveryCodecs = null)
        : this(
            (profileService ?? throw new ArgumentNullException(nameof(profileService))).GetValidatedGameBoostProfile,
            profileId => FindProfile(profileService, profileId),
            provider,
            recoveryJournal,
            recoveryCodecs)
    {
    }

    /// <summary>
    /// This constructor takes no journal, and its lookup by id always yields null. As a result,
    /// id-specific GPU lookups fall back to the validated profile, and recovery reports
    /// NotConfigured.
    /// </summary>
    internal GameBoostTuningSessionEngine(
        Func<Hardware.Profiles.SentinelPerformanceProfile?> validatedProfile,
        IGameBoostTuningProvider? provider = null)
        : this(validatedProfile, _ => null, provider, null, null)
    {
    }

    internal GameBoostTuningSessionEngine(
        Func<Hardware.Profiles.SentinelPerformanceProfile?> validatedProfile,
        Func<string, Hardware.Profiles.SentinelPerformanceProfile?> profileById,
        IGameBoostTuningProvider? provider,
        GameBoostTuningRecoveryJournal? recoveryJournal,
        GameBoostTuningRecoveryCodecRegistry? recoveryCodecs = null)
    {
        _validatedProfile = validatedProfile ?? throw new ArgumentNullException(nameof(validatedProfile));
        _profileById = profileById ?? throw new ArgumentNullException(nameof(profileById));
        _provider = provider ?? UnsupportedGameBoostTuningProvider.Instance;
        _recoveryJournal = recoveryJournal;
        _recoveryCodecs = recoveryCodecs ?? new GameBoostTuningRecoveryCodecRegistry();
        if (_recoveryJournal is not null)
        {
            // With a journal present, the state reads as "not loaded yet" rather than "not
            // configured". It stays that way until RecoverPendingState or a session start runs
            // recovery.
            _recoveryState = new GameBoostTuningRecoveryResult(
                GameBoostTuningRecoveryStatus.NoJournal,
                false,
                false,
                null,
                "Aucun journal GameBoost recovery charge.",
                null);
        }
    }

    /// <summary>
    /// Builds an engine with no profile and an unsupported provider. BeginSession on it returns
    /// NotRequested because the profile is null.
    /// </summary>
    internal static GameBoostTuningSessionEngine CreateSafeDefault()
        => new(() => null, UnsupportedGameBoostTuningProvider.Instance);

    public GameBoostTuningSessionState GetState()
    {
        lock (_sync)
        {
            return _state;
        }
    }

    public Hardware.Profiles.GpuTuningDefinition? TryGetGpuTuning(string? profileId = null)
    {
        // A blank id uses the validated profile. An id that matches no profile also falls back to
        // it, so "unknown" yields the validated profile's GPU tuning. This runs without the lock.
        var profile = string.IsNullOrWhiteSpace(profileId)
            ? _validatedProfile()
            : _profileById(profileId) ?? _validatedProfile();
        return profile?.TuningDefinition.ValidatedTuning?.Gpu;
    }

    public Hardware.Profiles.SentinelValidatedTuning? GetLastRequestedTuning()
    {
        lock (_sync)
        {
            return _lastRequestedTuning;
        }
    }

    public GameBoostTuningRecoveryResult GetRecoveryState()
    {
        lock (_sync)
        {
            return _recoveryState;
        }
    }

    /// <summary>
    /// Holding the lock keeps a manual recovery from interleaving with a session start or
    /// EndSession.
    /// </summary>
    public GameBoostTuningRecoveryResult RecoverPendingState()
    {
        lock (_sync)
        {
            return RecoverPendingStateCore();
        }
    }

    /// <summary>
    /// Applies a caller-supplied candidate so it can be tested. Without allowRecalibration, the
    /// profile must be RequiresValidation with no validated tuning yet. With it, the profile must
    /// already be Validated and carry a validated tuning. _lastRequestedTuning is left untouched.
    /// </summary>
    public GameBoostTuningSessionState BeginValidationSession(
        Hardware.Profiles.SentinelPerformanceProfile profile,
        Hardware.Profiles.SentinelValidatedTuning tuning,
        bool allowRecalibration = false)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(tuning);
        lock (_sync)
        {
            var validCandidate = allowRecalibration
                ? profile.Status == Hardware.Profiles.SentinelProfileStatus.Validated &&
                    profile.TuningDefinition.Status == Hardware.Profiles.SentinelTuningStatus.Validated &&
                    profile.TuningDefinition.ValidatedTuning is not null
                : profile.Status == Hardware.Profiles.SentinelProfileStatus.RequiresValidation &&
                    profile.TuningDefinition.Status == Hardware.Profiles.SentinelTuningStatus.NotValidated &&
                    profile.TuningDefinition.ValidatedTuning is null;
            // The GameBoost type check applies in both modes. A profile of the wrong type gets the
            // same refusal text as one with the wrong status.
            if (profile.Type != Hardware.Profiles.SentinelProfileType.GameBoost || !validCandidate)
            {
                _state = new GameBoostTuningSessionState(
                    true,
                    false,
                    profile.Id,
                    _provider.Name,
                    false,
                    false,
                    allowRecalibration
                        ? "Validation candidate refusee : profil GameBoost Validated attendu pour une recalibration."
                        : "Validation candidate refusee : profil GameBoost RequiresValidation attendu.",
                    null);
                return _state;
            }

            // Refuses a tuning whose numeric fields are all null and whose fan strategy id is
            // blank, so Apply is never called with nothing to write.
            if (!HasExplicitValue(tuning))
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false,
                    "Validation candidate refusee : aucune valeur explicite.", null);
                return _state;
            }

            // An earlier capture must be rolled back before a new capture overwrites
            // _capturedState. If that restore fails, the old snapshot is kept so EndSession or the
            // next call can retry it.
            if (_capturedState is not null && !_state.Restored)
            {
                var reset = RestoreCore();
                if (!reset.Restored)
                {
                    // The record `with` keeps the failed restore's flags and error, and only
                    // prefixes the reason with the refusal.
                    _state = reset with
                    {
                        Reason = $"Validation candidate refusee tant que la transaction precedente n'est pas restauree. {reset.Reason}"
                    };
                    return _state;
                }
            }

            if (_recoveryJournal is not null)
            {
                // This must come after the in-memory rollback, because RecoverPendingStateCore
                // reports Blocked while an unrestored capture exists. Any result that does not
                // allow new tuning stops the session here.
                var recovery = RecoverPendingStateCore();
                if (!recovery.AllowsNewTuning)
                {
                    _state = RecoveryBlockedSessionState(recovery);
                    return _state;
                }
            }

            // Drops what is left of an earlier, already restored session, so a failure further
            // down cannot leave a stale snapshot for RestoreCore to replay.
            _capturedState = null;
            _state = GameBoostTuningSessionState.NotRequested;

            GameBoostTuningSupportResult support;
            try
            {
                // Support is checked before the capture, so an unsupported tuning never reaches
                // the capture or write steps. A thrown exception becomes a failure state, not a
                // crash.
                support = _provider.CheckSupport(tuning);
            }
            catch (Exception exception)
            {
                return SetFailure(true, profile.Id, "Verification provider du candidat impossible.", exception);
            }

            if (!support.IsSupported)
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, support.Reason, support.Error);
                return _state;
            }

            GameBoostTuningCaptureResult capture;
            try
            {
                capture = _provider.CaptureCurrentState();
            }
            catch (Exception exception)
            {
                return SetFailure(true, profile.Id, "Capture pre-write du candidat impossible.", exception);
            }

            // A success flag without a snapshot counts as a failure, since there would be nothing
            // to restore later.
            if (!capture.Success || capture.Snapshot is null)
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, capture.Reason, capture.Error);
                return _state;
            }

            // Stored before the journal write. It is reset to null if persisting fails, so
            // RestoreCore will not roll back a write that never happened.
            _capturedState = capture.Snapshot;
            if (_recoveryJournal is not null)
            {
                // The entry must be saved and re-read before Apply. That way, a crash during Apply
                // leaves something RecoverPendingState can restore on the next run.
                var persistError = PersistPreWriteJournal(profile, capture.Snapshot);
                if (persistError is not null)
                {
                    _capturedState = null;
                    _state = new GameBoostTuningSessionState(
                        true, false, profile.Id, _provider.Name, false, false,
                        "Validation candidate refusee : journal pre-write impossible.", persistError);
                    return _state;
                }
            }

            try
            {
                var applyResult = _provider.Apply(tuning);
                // Only Applied leaves the tuning in place. The transaction stays open, with
                // _capturedState set, until EndSession or the next Begin call restores it.
                if (applyResult.Status == GameBoostTuningApplyStatus.Applied)
                {
                    _state = new GameBoostTuningSessionState(
                        true, true, profile.Id, _provider.Name, false, false, applyResult.Reason, applyResult.Error);
                    return _state;
                }

                // Any other status is rolled back at once. Because Applied is false here,
                // RestoreCore appends its own reason to this apply reason.
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, applyResult.Reason, applyResult.Error);
                return RestoreCore();
            }
            catch (Exception exception)
            {
                // A throwing Apply is also rolled back, since some values may have been written
                // before the exception.
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false,
                    "Exception pendant Apply candidat ; rollback immediat.", Describe(exception));
                return RestoreCore();
            }
        }
    }

    /// <summary>
    /// Applies the profile service's validated GameBoost tuning. It follows the same sequence as
    /// BeginValidationSession, except that only an already Validated profile qualifies.
    /// </summary>
    public GameBoostTuningSessionState BeginSession()
    {
        lock (_sync)
        {
            // The previous transaction must be restored first. Otherwise the capture below would
            // replace the only snapshot of the pre-tuning hardware state.
            if (_capturedState is not null && !_state.Restored)
            {
                var reset = RestoreCore();
                if (!reset.Restored)
                {
                    _state = reset with
                    {
                        Reason = $"Nouvelle application refusee tant que l'etat tuning precedent n'est pas restaure. {reset.Reason}"
                    };
                    return _state;
                }
            }

            if (_recoveryJournal is not null)
            {
                var recovery = RecoverPendingStateCore();
                if (!recovery.AllowsNewTuning)
                {
                    _state = RecoveryBlockedSessionState(recovery);
                    return _state;
                }
            }

            _capturedState = null;
            _state = GameBoostTuningSessionState.NotRequested;

            Hardware.Profiles.SentinelPerformanceProfile? profile;
            try
            {
                profile = _validatedProfile();
            }
            catch (Exception exception)
            {
                return SetFailure(false, null, "Lecture du profil GameBoost impossible.", exception);
            }

            // A missing or not-yet-validated profile is not an error. The state stays
            // NotRequested, with Requested false, and nothing is written.
            if (profile is null ||
                profile.Type != Hardware.Profiles.SentinelProfileType.GameBoost ||
                profile.Status != Hardware.Profiles.SentinelProfileStatus.Validated ||
                profile.TuningDefinition.Status != Hardware.Profiles.SentinelTuningStatus.Validated ||
                profile.TuningDefinition.ValidatedTuning is null)
            {
                return _state;
            }

            var tuning = profile.TuningDefinition.ValidatedTuning;
            // Recorded before the explicit-value check, so GetLastRequestedTuning still shows what
            // was asked for even when it is refused.
            _lastRequestedTuning = tuning;
            if (!HasExplicitValue(tuning))
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false,
                    "Le tuning valide ne contient aucune valeur explicite.", null);
                return _state;
            }

            GameBoostTuningSupportResult support;
            try
            {
                support = _provider.CheckSupport(tuning);
            }
            catch (Exception exception)
            {
                return SetFailure(true, profile.Id, "La verification du provider de tuning a echoue.", exception);
            }

            if (!support.IsSupported)
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, support.Reason, support.Error);
                return _state;
            }

            GameBoostTuningCaptureResult capture;
            try
            {
                capture = _provider.CaptureCurrentState();
            }
            catch (Exception exception)
            {
                return SetFailure(true, profile.Id, "La capture de l'etat tuning precedent a echoue.", exception);
            }

            if (!capture.Success || capture.Snapshot is null)
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, capture.Reason, capture.Error);
                return _state;
            }

            // Stored before the journal write and reset if that write fails. This mirrors the
            // validation path.
            _capturedState = capture.Snapshot;
            if (_recoveryJournal is not null)
            {
                var persistError = PersistPreWriteJournal(profile, capture.Snapshot);
                if (persistError is not null)
                {
                    _capturedState = null;
                    _state = new GameBoostTuningSessionState(
                        true, false, profile.Id, _provider.Name, false, false,
                        "Application refusee : le snapshot pre-write n'a pas pu etre journalise.", persistError);
                    return _state;
                }
            }

            try
            {
                // On Applied, the session stays open until EndSession. Any other status, or an
                // exception, triggers an immediate rollback.
                var applyResult = _provider.Apply(tuning);
                if (applyResult.Status == GameBoostTuningApplyStatus.Applied)
                {
                    _state = new GameBoostTuningSessionState(
                        true, true, profile.Id, _provider.Name, false, false, applyResult.Reason, applyResult.Error);
                    return _state;
                }

                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false, applyResult.Reason, applyResult.Error);
                return RestoreCore();
            }
            catch (Exception exception)
            {
                _state = new GameBoostTuningSessionState(
                    true, false, profile.Id, _provider.Name, false, false,
                    "Exception pendant l'application du tuning ; rollback immediat.", Describe(exception));
                return RestoreCore();
            }
        }
    }

    /// <summary>
    /// Restores the snapshot of an open transaction. When there is no capture, or it is already
    /// restored, this returns the current state unchanged, so repeated calls have no further
    /// effect.
    /// </summary>
    public GameBoostTuningSessionState EndSession()
    {
        lock (_sync)
        {
            return RestoreCore();
        }
    }

    /// <summary>
    /// Returns null when the entry was written and confirmed, or an error text otherwise. Callers
    /// treat any text as a reason to drop the capture and refuse to apply.
    /// </summary>
    private string? PersistPreWriteJournal(
        Hardware.Profiles.SentinelPerformanceProfile profile,
        GameBoostTuningSnapshot snapshot)
    {
        if (_recoveryJournal is null)
        {
            return null;
        }

        // The entry records the device id so that recovery can refuse to restore onto different
        // hardware. A provider without an initialized descriptor and a device id cannot be
        // journaled, which blocks the session.
        if (_provider is not IGameBoostTuningDiscoveryProvider discovery ||
            !discovery.Descriptor.IsInitialized ||
            string.IsNullOrWhiteSpace(discovery.Descriptor.DeviceId))
        {
            return "Le provider ne fournit pas une identite materielle read-only fiable.";
        }

        // The codec turns the provider-specific snapshot into JSON tagged with a codec id.
        // Recovery passes that id back to Decode.
        var encoded = _recoveryCodecs.Encode(_provider, snapshot);
        if (!encoded.Success || string.IsNullOrWhiteSpace(encoded.CodecId) || string.IsNullOrWhiteSpace(encoded.SnapshotJson))
        {
            return encoded.Error ?? encoded.Reason;
        }

        // The timestamp is UTC. The transaction id is a fresh GUID in "N" format, 32 hex digits
        // with no dashes, and the re-read check below uses it.
        var now = DateTime.UtcNow;
        var entry = new GameBoostTuningRecoveryJournalEntry(
            GameBoostTuningRecoveryJournal.CurrentSchemaVersion,
            Guid.NewGuid().ToString("N"),
            now,
            profile.Id,
            profile.CreatedForHardwareFingerprint,
            profile.CreatedForCapabilityFingerprint,
            _provider.Name,
            discovery.Descriptor.DeviceId,
            encoded.CodecId,
            encoded.SnapshotJson);

        var persisted = _recoveryJournal.Save(entry);
        if (!persisted.Success)
        {
            return persisted.Error ?? "Persistance du journal GameBoost impossible.";
        }

        // Reading the entry back and comparing its TransactionId ordinally confirms that recovery
        // would find this entry and not an older one.
        var reloaded = _recoveryJournal.Load();
        if (reloaded.Status != GameBoostRecoveryJournalStatus.Valid ||
            reloaded.Entry is null ||
            !string.Equals(reloaded.Entry.TransactionId, entry.TransactionId, StringComparison.Ordinal))
        {
            return reloaded.Warning ?? "Relecture du journal GameBoost pre-write impossible.";
        }

        return null;
    }

    /// <summary>
    /// Called with _sync held. Checks run in this order: journal configured, no open in-memory
    /// transaction, journal present and valid, provider name, device id, profile and fingerprints,
    /// decode, restore, clear. Every failure after a valid load goes through BlockRecovery, which
    /// also overwrites _state.
    /// </summary>
    private GameBoostTuningRecoveryResult RecoverPendingStateCore()
    {
        if (_recoveryJournal is null)
        {
            _recoveryState = new GameBoostTuningRecoveryResult(
                GameBoostTuningRecoveryStatus.NotConfigured,
                false,
                false,
                null,
                "Journal GameBoost recovery non configure.",
                null);
            return _recoveryState;
        }

        // Restoring from disk now would overwrite the hardware of the live session, whose own
        // snapshot is held in memory.
        if (_capturedState is not null && !_state.Restored)
        {
            _recoveryState = new GameBoostTuningRecoveryResult(
                GameBoostTuningRecoveryStatus.Blocked,
                false,
                false,
                _state.ProfileId,
                "Recovery disque refusee pendant une transaction active en memoire.",
                null);
            return _recoveryState;
        }

        var load = _recoveryJournal.Load();
        if (load.Status == GameBoostRecoveryJournalStatus.NoJournal)
        {
            _recoveryState = new GameBoostTuningRecoveryResult(
                GameBoostTuningRecoveryStatus.NoJournal,
                false,
                false,
                null,
                "Aucun journal GameBoost pending.",
                null);
            return _recoveryState;
        }

        // A corrupt or unreadable journal is reported as Blocked rather than ignored, since it may
        // describe a write that is still pending.
        if (load.Status != GameBoostRecoveryJournalStatus.Valid || load.Entry is null)
        {
            _recoveryState = new GameBoostTuningRecoveryResult(
                GameBoostTuningRecoveryStatus.Blocked,
                false,
                false,
                null,
                "Journal GameBoost invalide. Aucune ecriture de recovery n'est autorisee.",
                load.Warning);
            return _recoveryState;
        }

        var entry = load.Entry;
        if (!string.Equals(entry.ProviderName, _provider.Name, StringComparison.Ordinal))
        {
            return BlockRecovery(entry, "Provider GameBoost different du journal. Recovery automatique refusee.");
        }

        // Provider names compare ordinally. Device ids compare case-insensitively, so "gpu-0"
        // matches "GPU-0".
        if (_provider is not IGameBoostTuningDiscoveryProvider discovery ||
            !discovery.Descriptor.IsInitialized ||
            string.IsNullOrWhiteSpace(discovery.Descriptor.DeviceId) ||
            !string.Equals(discovery.Descriptor.DeviceId, entry.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return BlockRecovery(entry, "Identite GPU/provider differente ou inconnue. Recovery automatique refusee.");
        }

        Hardware.Profiles.SentinelPerformanceProfile? profile;
        try
        {
            profile = _profileById(entry.ProfileId);
        }
        catch (Exception exception)
        {
            return BlockRecovery(entry, "Lecture du profil lie au journal impossible.", Describe(exception));
        }

        // The profile id compares case-insensitively, but both fingerprints must match exactly. A
        // single changed hardware fingerprint blocks recovery.
        if (profile is null ||
            !string.Equals(profile.Id, entry.ProfileId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(profile.CreatedForHardwareFingerprint, entry.CreatedForHardwareFingerprint, StringComparison.Ordinal) ||
            !string.Equals(profile.CreatedForCapabilityFingerprint, entry.CreatedForCapabilityFingerprint, StringComparison.Ordinal))
        {
            return BlockRecovery(entry, "Fingerprint materiel/capacites ou profil different du journal. Recovery automatique refusee.");
        }

        var decoded = _recoveryCodecs.Decode(entry.SnapshotCodecId, _provider, entry.SnapshotJson);
        if (!decoded.Success || decoded.Snapshot is null)
        {
            return BlockRecovery(entry, "Snapshot de recovery impossible a decoder.", decoded.Error ?? decoded.Reason);
        }

        GameBoostTuningRestoreResult restore;
        try
        {
            restore = _provider.Restore(decoded.Snapshot);
        }
        catch (Exception exception)
        {
            // restoreAttempted is true here because the hardware may already be partly written
            // when Restore throws.
            return BlockRecovery(entry, "Exception pendant la restauration du journal GameBoost.", Describe(exception), true);
        }

        if (!restore.Success)
        {
            return BlockRecovery(entry, "Restauration du journal GameBoost non confirmee.", restore.Error ?? restore.Reason, true);
        }

        // The journal is cleared only after a confirmed restore. If clearing fails, the same entry
        // would be replayed later, so new tuning stays blocked.
        var cleared = _recoveryJournal.Clear();
        if (!cleared.Success)
        {
            return BlockRecovery(
                entry,
                "Materiel restaure mais journal GameBoost non effacable. Nouveau tuning bloque.",
                cleared.Error,
                true);
        }

        _recoveryState = new GameBoostTuningRecoveryResult(
            GameBoostTuningRecoveryStatus.Recovered,
            true,
            true,
            entry.ProfileId,
            "Etat GameBoost pre-crash restaure exactement puis journal efface.",
            null);
        // Requested and Applied are false, and RestoreAttempted and Restored are true. GetState
        // then shows the recovery as a completed restore.
        _state = new GameBoostTuningSessionState(
            false,
            false,
            entry.ProfileId,
            _provider.Name,
            true,
            true,
            _recoveryState.Reason,
            null);
        return _recoveryState;
    }

    /// <summary>
    /// Records a Blocked result and mirrors it into _state, so both GetState and GetRecoveryState
    /// report the block.
    /// </summary>
    private GameBoostTuningRecoveryResult BlockRecovery(
        GameBoostTuningRecoveryJournalEntry entry,
        string reason,
        string? error = null,
        bool restoreAttempted = false)
    {
        _recoveryState = new GameBoostTuningRecoveryResult(
            GameBoostTuningRecoveryStatus.Blocked,
            restoreAttempted,
            false,
            entry.ProfileId,
            reason,
            error);
        _state = RecoveryBlockedSessionState(_recoveryState);
        return _recoveryState;
    }

    /// <summary>
    /// Rolls back the open transaction. On failure the capture is kept, so a later call can retry.
    /// On success the journal is cleared before the capture is dropped.
    /// </summary>
    private GameBoostTuningSessionState RestoreCore()
    {
        if (_capturedState is null || _state.Restored)
        {
            return _state;
        }

        try
        {
            var result = _provider.Restore(_capturedState);
            if (!result.Success)
            {
                _state = _state with
                {
                    RestoreAttempted = true,
                    Restored = false,
                    Reason = _state.Applied ? result.Reason : $"{_state.Reason} {result.Reason}",
                    Error = result.Error ?? _state.Error
                };
                return _state;
            }

            // If the journal cannot be cleared, Restored stays false and _capturedState is kept.
            // The next Begin call then retries both the restore and the clear.
            if (_recoveryJournal is not null)
            {
                var cleared = _recoveryJournal.Clear();
                if (!cleared.Success)
                {
                    _state = _state with
                    {
                        RestoreAttempted = true,
                        Restored = false,
                        Reason = "Etat materiel restaure mais journal GameBoost non effacable. Nouveau tuning bloque.",
                        Error = cleared.Error
                    };
                    return _state;
                }
            }

            _state = _state with
            {
                RestoreAttempted = true,
                Restored = true,
                Reason = _state.Applied ? result.Reason : $"{_state.Reason} {result.Reason}",
                Error = result.Error ?? _state.Error
            };
            _capturedState = null;
            // Only changes when a journal exists. It reports NoJournal with the restore confirmed,
            // since the entry was just cleared.
            _recoveryState = _recoveryJournal is null
                ? _recoveryState
                : new GameBoostTuningRecoveryResult(
                    GameBoostTuningRecoveryStatus.NoJournal,
                    true,
                    true,
                    _state.ProfileId,
                    "Restauration confirmee et journal GameBoost efface.",
                    null);
            return _state;
        }
        catch (Exception exception)
        {
            // The capture is kept after an exception, so EndSession or the next Begin call can try
            // the restore again.
            _state = _state with
            {
                RestoreAttempted = true,
                Restored = false,
                Reason = "La restauration du tuning a echoue.",
                Error = Describe(exception)
            };
            return _state;
        }
    }

    /// <summary>
    /// A blank id returns null without touching the store. Otherwise the whole store is reloaded,
    /// and an invalid store status yields null. Ids compare case-insensitively, and the first match
    /// wins.
    /// </summary>
    private static Hardware.Profiles.SentinelPerformanceProfile? FindProfile(
        Hardware.Profiles.SentinelProfileService service,
        string? profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return null;
        }

        var loaded = service.LoadProfiles();
        return loaded.Status != Hardware.Profiles.SentinelProfileStoreStatus.Valid
            ? null
            : loaded.Profiles.FirstOrDefault(profile => string.Equals(
                profile.Id,
                profileId,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Requested, Applied and Restored are false. RestoreAttempted is copied so callers can tell
    /// whether the hardware may have been touched.
    /// </summary>
    private GameBoostTuningSessionState RecoveryBlockedSessionState(
        GameBoostTuningRecoveryResult recovery)
        => new(
            false,
            false,
            recovery.ProfileId,
            _provider.Name,
            recovery.RestoreAttempted,
            false,
            recovery.Reason,
            recovery.Error);

    /// <summary>
    /// Used when a delegate or provider call throws before anything is written, so Applied,
    /// RestoreAttempted and Restored are all false.
    /// </summary>
    private GameBoostTuningSessionState SetFailure(
        bool requested,
        string? profileId,
        string reason,
        Exception exception)
    {
        _state = new GameBoostTuningSessionState(
            requested, false, profileId, _provider.Name, false, false, reason, Describe(exception));
        return _state;
    }

    /// <summary>
    /// True when at least one CPU, GPU or power value is set, or the fan strategy id is not blank.
    /// A null section counts as having no value.
    /// </summary>
    private static bool HasExplicitValue(Hardware.Profiles.SentinelValidatedTuning tuning) =>
        tuning.Cpu?.FrequencyOffsetMhz is not null ||
        tuning.Cpu?.VoltageOffsetMillivolts is not null ||
        tuning.Cpu?.PackagePowerTrackingWatts is not null ||
        tuning.Cpu?.ThermalDesignCurrentAmps is not null ||
        tuning.Cpu?.ElectricalDesignCurrentAmps is not null ||
        tuning.Gpu?.CoreClockOffsetMhz is not null ||
        tuning.Gpu?.MemoryClockOffsetMhz is not null ||
        tuning.Gpu?.VoltageOffsetMillivolts is not null ||
        tuning.Power?.PowerLimitPercent is not null ||
        !string.IsNullOrWhiteSpace(tuning.Fans?.ValidatedStrategyId);

    /// <summary>
    /// Reports the innermost exception. An InvalidOperationException wrapping an IOException("disk
    /// full") gives "IOException: disk full".
    /// </summary>
    private static string Describe(Exception exception)
    {
        var baseException = exception.GetBaseException();
        return $"{baseException.GetType().Name}: {baseException.Message}";
    }
}
