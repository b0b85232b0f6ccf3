/*
 * Keeps a persisted list of performance profiles in step with the machine's hardware, and moves
 * GameBoost profiles between statuses: Unavailable, RequiresValidation, Validated and Invalidated.
 * Each public method reads the whole list from the store and builds a new array with
 * non-destructive `with` copies. Methods that change profiles write the whole array back in one
 * Save call. The service holds no state besides its generator and store, so every call reloads and
 * sees the latest saved data. Results pair the resulting profiles with the save outcome and any
 * warnings, so callers must check Save before trusting that the returned profiles were persisted.
 */
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.Profiles;

public sealed class SentinelProfileService
{
    private readonly SentinelProfileGenerator _generator;
    private readonly SentinelProfileStore _store;

    /// <summary>
    /// A null argument falls back to a new default instance, and a supplied instance is used as
    /// given, so a caller can point the service at a different store or generator.
    /// </summary>
    public SentinelProfileService(
        SentinelProfileGenerator? generator = null,
        SentinelProfileStore? store = null)
    {
        _generator = generator ?? new SentinelProfileGenerator();
        _store = store ?? new SentinelProfileStore();
    }

    /// <summary>
    /// Returns the store's result unchanged, including its status and warning; no profiles are
    /// repaired or filtered here.
    /// </summary>
    public SentinelProfileLoadResult LoadProfiles() => _store.Load();

    /// <summary>
    /// Generates profiles only when the store has no usable profiles: when its status is not Valid,
    /// or it is Valid but holds zero profiles. Any non-empty valid set is left untouched.
    /// </summary>
    public SentinelProfileOperationResult GenerateInitialProfiles(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        DateTime? nowUtc = null)
    {
        SentinelProfileLoadResult existing = _store.Load();
        if (existing.Status == SentinelProfileStoreStatus.Valid && existing.Profiles.Count > 0)
        {
            // Reports a successful save even though nothing is written, because the preserved
            // profiles are already on disk.
            return new SentinelProfileOperationResult(
                existing.Profiles,
                new SentinelProfileSaveResult(true),
                new[] { "Existing profiles were preserved; initial generation was skipped." });
        }

        // The generated profiles are returned even if the following Save fails, so the caller
        // learns of a failed write only from the save result.
        SentinelProfileGenerationResult generated = _generator.GenerateProfiles(hardware, fingerprint, nowUtc);
        SentinelProfileSaveResult save = _store.Save(generated.Profiles);
        // A warning from loading the old store (for example, a reason it was not Valid) goes after
        // the generator's own warnings so it is not lost.
        string[] warnings = existing.Warning is null
            ? generated.Warnings.ToArray()
            : generated.Warnings.Append(existing.Warning).ToArray();
        return new SentinelProfileOperationResult(generated.Profiles, save, warnings);
    }

    /// <summary>
    /// Keeps every stored profile as history, marked Invalidated with reason "regenerated", then
    /// appends a fresh generation after it. For example, 3 stored plus 2 generated gives 5 saved
    /// profiles with the old ones first. Profiles already invalidated are invalidated again, each
    /// time with one more reason.
    /// </summary>
    public SentinelProfileOperationResult RegenerateProfiles(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        DateTime? nowUtc = null)
    {
        // Normalising once means the invalidation stamps and the generator both receive the same
        // UTC instant.
        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var load = _store.Load();
        SentinelPerformanceProfile[] invalidated = load.Profiles.Select(profile => Invalidate(
            profile,
            "regenerated",
            SentinelProfileReasonCode.Regenerated,
            "A newer profile generation supersedes this definition.",
            now)).ToArray();
        SentinelProfileGenerationResult generated = _generator.GenerateProfiles(hardware, fingerprint, now);
        SentinelPerformanceProfile[] merged = invalidated.Concat(generated.Profiles).ToArray();
        SentinelProfileSaveResult save = _store.Save(merged);
        string[] warnings = load.Warning is null ? Array.Empty<string>() : new[] { load.Warning };
        return new SentinelProfileOperationResult(merged, save, warnings);
    }

    public SentinelProfileOperationResult ValidateExistingProfilesAgainstHardware(
        HardwareChangeResult change,
        DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(change);
        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var load = _store.Load();
        // When the store is not Valid, nothing is written, no profiles are returned and the save
        // result is marked failed, so no partial list can overwrite the store.
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return new SentinelProfileOperationResult(
                Array.Empty<SentinelPerformanceProfile>(),
                new SentinelProfileSaveResult(false, load.Warning ?? "No valid profile store is available."),
                load.Warning is null ? Array.Empty<string>() : new[] { load.Warning });
        }

        // Component names are matched exactly and case-sensitively, so "cpu" would not count as a
        // CPU change.
        bool cpuChanged = change.ChangedComponents.Contains("CPU", StringComparer.Ordinal);
        // A GPU counts as removed or replaced only if "GPU" is in the changed list and some
        // removed entry starts with "GPU:". A plain addition falls to gpuOnlyAdded instead.
        bool gpuRemovedOrReplaced = change.ChangedComponents.Contains("GPU", StringComparer.Ordinal) &&
            change.RemovedComponents.Any(value => value.StartsWith("GPU:", StringComparison.Ordinal));
        bool gpuOnlyAdded = change.ChangedComponents.Contains("GPU", StringComparer.Ordinal) &&
            !gpuRemovedOrReplaced &&
            change.AddedComponents.Any(value => value.StartsWith("GPU:", StringComparison.Ordinal));
        bool boardChanged = change.ChangedComponents.Contains("Motherboard", StringComparer.Ordinal);
        bool biosChanged = change.ChangedComponents.Contains("BIOS", StringComparer.Ordinal);
        bool driverChanged = change.ChangedComponents.Contains("GPU driver", StringComparer.Ordinal);
        bool ramChanged = change.ChangedComponents.Contains("Memory", StringComparer.Ordinal);
        SentinelPerformanceProfile[] validated = load.Profiles.Select(profile =>
        {
            // Only GameBoost profiles are invalidated or sent back to revalidation.
            // Every profile type still receives the GPU-added and RAM notes below.
            bool activeSystemManaged = profile.Type is SentinelProfileType.GameBoost;
            // Checks run in order: invalidation first, which returns early so no notes are added,
            // then revalidation, then the added-GPU and RAM notes. For the reason code, CPU wins
            // over GPU and GPU over motherboard. For example, CPU and motherboard changing
            // together give CpuChanged.
            if (activeSystemManaged && (cpuChanged || gpuRemovedOrReplaced || boardChanged))
            {
                SentinelProfileReasonCode code = cpuChanged
                    ? SentinelProfileReasonCode.CpuChanged
                    : gpuRemovedOrReplaced ? SentinelProfileReasonCode.GpuChanged : SentinelProfileReasonCode.MotherboardChanged;
                // The invalidation reason string is the enum name of the code, such as
                // "CpuChanged".
                return Invalidate(
                    profile,
                    code.ToString(),
                    code,
                    "Hardware changed since profile creation.",
                    now);
            }

            SentinelPerformanceProfile next = profile;
            // Only a GameBoost profile that is currently Validated is sent back to
            // RequiresValidation, and its tuning is discarded. If the BIOS and the GPU driver both
            // changed, the reason recorded is BiosChanged.
            if (activeSystemManaged && (biosChanged || driverChanged) && profile.Status == SentinelProfileStatus.Validated)
            {
                SentinelProfileReasonCode revalidationCode = biosChanged
                    ? SentinelProfileReasonCode.BiosChanged
                    : SentinelProfileReasonCode.GpuDriverChanged;
                next = next with
                {
                    Status = SentinelProfileStatus.RequiresValidation,
                    UpdatedAtUtc = now,
                    Reasons = next.Reasons.Append(new SentinelProfileReason(
                        revalidationCode,
                        "Hardware capabilities changed; stability validation is required again.")).ToArray(),
                    TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated)
                };
            }

            // This note applies to every profile type, and AddReason skips it if the same code is
            // already present. Repeated checks therefore do not stack duplicates, though the
            // timestamp still moves.
            if (gpuOnlyAdded)
            {
                next = AddReason(
                    next,
                    SentinelProfileReasonCode.GpuAddedRegenerationRecommended,
                    "A GPU was added; profile regeneration is recommended.",
                    now);
            }

            if (ramChanged)
            {
                next = AddReason(
                    next,
                    SentinelProfileReasonCode.RamChanged,
                    "Memory changed; recalculation is recommended without automatic invalidation.",
                    now);
            }

            return next;
        }).ToArray();
        // The list is saved even when no profile changed. The returned profiles are the computed
        // ones whatever the save outcome.
        SentinelProfileSaveResult save = _store.Save(validated);
        return new SentinelProfileOperationResult(validated, save, Array.Empty<string>());
    }

    /// <summary>
    /// Stores a tuning result from Performance Lab on a GameBoost profile after checking the input,
    /// the store, the profile's identity, its fingerprints and its current state. Each failed check
    /// returns a failed result without writing. Normally the profile must be awaiting validation,
    /// while allowRecalibration instead requires an already validated profile.
    /// </summary>
    public SentinelProfileOperationResult PromoteValidatedGameBoostTuning(
        string profileId,
        string expectedHardwareFingerprint,
        string expectedCapabilityFingerprint,
        SentinelValidatedTuning tuning,
        DateTime? nowUtc = null,
        bool allowRecalibration = false)
    {
        // Blank identifiers are rejected before the store is read, so this failure carries an
        // empty profile list.
        if (string.IsNullOrWhiteSpace(profileId) ||
            string.IsNullOrWhiteSpace(expectedHardwareFingerprint) ||
            string.IsNullOrWhiteSpace(expectedCapabilityFingerprint))
        {
            return PromotionFailure("Profil ou fingerprints de validation manquants.");
        }

        // A null tuning throws rather than returning a failure result, and only after the
        // identifier checks have passed.
        ArgumentNullException.ThrowIfNull(tuning);
        // The tuning must set at least one value, where a non-blank fan strategy id counts, and
        // every numeric value that is set must be finite. For example, a tuning whose only value
        // is a GPU core offset of 50 passes.
        if (!HasValidatedValue(tuning) || !HasOnlyFiniteNumbers(tuning))
        {
            return PromotionFailure("Le tuning valide doit contenir uniquement des valeurs finies explicites.");
        }

        SentinelProfileLoadResult load = _store.Load();
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return PromotionFailure(load.Warning ?? "Magasin de profils invalide.");
        }

        // Profile ids are matched ignoring case, and the first match is used.
        SentinelPerformanceProfile? profile = load.Profiles.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, profileId, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return PromotionFailure("Profil GameBoost introuvable.", load.Profiles);
        }
        if (profile.Type != SentinelProfileType.GameBoost)
        {
            return PromotionFailure("Seul un profil GameBoost peut etre valide par Performance Lab.", load.Profiles);
        }
        // Both fingerprints must match exactly and case-sensitively the ones the profile was
        // created for. This ties the validation to the same hardware and capability set.
        if (!string.Equals(profile.CreatedForHardwareFingerprint, expectedHardwareFingerprint, StringComparison.Ordinal) ||
            !string.Equals(profile.CreatedForCapabilityFingerprint, expectedCapabilityFingerprint, StringComparison.Ordinal))
        {
            return PromotionFailure("Fingerprints du profil differents de la validation.", load.Profiles);
        }
        // Promoting the same tuning twice succeeds without a write. This check runs before the
        // eligibility check, so it succeeds even when allowRecalibration is false.
        if (profile.Status == SentinelProfileStatus.Validated &&
            profile.TuningDefinition.Status == SentinelTuningStatus.Validated &&
            profile.TuningDefinition.ValidatedTuning is { } existingTuning &&
            SameTuning(existingTuning, tuning))
        {
            return new SentinelProfileOperationResult(
                load.Profiles,
                new SentinelProfileSaveResult(true),
                Array.Empty<string>());
        }
        // Without recalibration the profile must be RequiresValidation with no calibrated tuning.
        // With recalibration it must already be Validated and hold a tuning. Any other combination
        // is refused.
        bool eligibleState = allowRecalibration
            ? profile.Status == SentinelProfileStatus.Validated &&
              profile.TuningDefinition.Status == SentinelTuningStatus.Validated &&
              profile.TuningDefinition.ValidatedTuning is not null
            : profile.Status == SentinelProfileStatus.RequiresValidation &&
              profile.TuningDefinition.Status == SentinelTuningStatus.NotCalibrated &&
              profile.TuningDefinition.ValidatedTuning is null;
        if (!eligibleState)
        {
            return PromotionFailure(
                allowRecalibration
                    ? "Le profil n'est plus dans un etat Validated compatible avec une recalibration."
                    : "Le profil n'est plus dans un etat RequiresValidation compatible.",
                load.Profiles);
        }

        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Reasons saying confirmation is still pending are dropped and a PerformanceLabValidated
        // reason is appended. An earlier PerformanceLabValidated reason is not removed, so each
        // recalibration adds one more.
        SentinelProfileReason[] reasons = profile.Reasons
            .Where(reason =>
                reason.Code != SentinelProfileReasonCode.StabilityValidationRequired &&
                reason.Code != SentinelProfileReasonCode.GpuTuningNotConfirmed &&
                reason.Code != SentinelProfileReasonCode.PowerTuningNotConfirmed &&
                reason.Code != SentinelProfileReasonCode.CpuTuningNotConfirmed)
            .Append(new SentinelProfileReason(
                SentinelProfileReasonCode.PerformanceLabValidated,
                "Performance Lab validation completed with confirmed restore, thermal evidence and stability evidence."))
            .ToArray();
        SentinelPerformanceProfile promoted = profile with
        {
            Status = SentinelProfileStatus.Validated,
            UpdatedAtUtc = now,
            Reasons = reasons,
            InvalidationReason = null,
            TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.Validated, tuning)
        };
        // Every profile whose id matches ignoring case is replaced by the promoted copy, and all
        // other profiles keep their order.
        SentinelPerformanceProfile[] updatedProfiles = load.Profiles
            .Select(candidate => string.Equals(candidate.Id, profile.Id, StringComparison.OrdinalIgnoreCase)
                ? promoted
                : candidate)
            .ToArray();
        SentinelProfileSaveResult save = _store.Save(updatedProfiles);
        // If the save fails, the loaded profiles are returned instead of the promoted ones, so the
        // result matches what is still on disk.
        return new SentinelProfileOperationResult(
            save.Success ? updatedProfiles : load.Profiles,
            save,
            save.Success ? Array.Empty<string>() : new[] { save.Error ?? "Promotion du profil GameBoost impossible." });
    }

    /// <summary>
    /// Moves the first Unavailable GameBoost profile that is blocked by missing thermal telemetry
    /// back to RequiresValidation once a live GPU temperature is seen. Returns the healed profile,
    /// or null when there is nothing to heal or the save fails; both cases look the same to the
    /// caller.
    /// </summary>
    public SentinelPerformanceProfile? TryHealUnavailableGameBoostThermalTelemetry(
        double? liveGpuTemperatureCelsius,
        DateTime? nowUtc = null)
    {
        // Any finite reading is accepted, including zero or negative values; only a missing
        // reading, NaN or infinity is rejected.
        if (liveGpuTemperatureCelsius is null || !double.IsFinite(liveGpuTemperatureCelsius.Value))
        {
            return null;
        }

        SentinelProfileLoadResult load = _store.Load();
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return null;
        }

        SentinelPerformanceProfile? stale = load.Profiles.FirstOrDefault(profile =>
            profile.Type == SentinelProfileType.GameBoost &&
            profile.Status == SentinelProfileStatus.Unavailable &&
            profile.Reasons.Any(reason => reason.Code == SentinelProfileReasonCode.ThermalTelemetryUnavailable));
        // Healing is skipped when the profile can tune nothing: CPU, GPU and power are all
        // Unsupported and fan control is not Supported. Any capability value other than
        // Unsupported counts as usable here.
        if (stale is null || (
            stale.Capabilities.CanTuneCpu == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanTuneGpu == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanTunePower == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanControlFans != CapabilitySupport.Supported))
        {
            return null;
        }

        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Removes the thermal and insufficient-capability reasons and appends
        // StabilityValidationRequired. A StabilityValidationRequired reason that is already there
        // is not removed first.
        SentinelProfileReason[] reasons = stale.Reasons
            .Where(reason =>
                reason.Code != SentinelProfileReasonCode.ThermalTelemetryUnavailable &&
                reason.Code != SentinelProfileReasonCode.InsufficientCapabilities)
            .Append(new SentinelProfileReason(
                SentinelProfileReasonCode.StabilityValidationRequired,
                "Stability validation is required before GameBoost can be activated."))
            .ToArray();
        // Thermal telemetry is marked Supported here because a live temperature was just observed.
        // The tuning is reset, so a new validation has to start from scratch.
        SentinelPerformanceProfile healed = stale with
        {
            Status = SentinelProfileStatus.RequiresValidation,
            UpdatedAtUtc = now,
            Capabilities = stale.Capabilities with
            {
                ThermalTelemetry = CapabilitySupport.Supported
            },
            Requirements = new SentinelProfileRequirements(
                RequiresThermalMonitoring: true,
                RequiresPowerMonitoring: false,
                RequiresStabilityValidation: true,
                RequiresHardwareValidation: true),
            Reasons = reasons,
            InvalidationReason = null,
            TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated)
        };
        // Writes the full list with the healed copy in place of every profile sharing its id,
        // ignoring case.
        SentinelProfileSaveResult save = _store.Save(load.Profiles.Select(profile =>
            string.Equals(profile.Id, stale.Id, StringComparison.OrdinalIgnoreCase) ? healed : profile).ToArray());
        return save.Success ? healed : null;
    }

    /// <summary>
    /// Like the thermal heal, this is driven by a live CPU clock reading. It picks an Unavailable
    /// GameBoost profile that has no thermal-telemetry reason, so the two heal methods never select
    /// the same profile.
    /// </summary>
    public SentinelPerformanceProfile? TryHealUnavailableGameBoostClockTelemetry(
        double? liveCpuFrequencyMhz,
        DateTime? nowUtc = null)
    {
        // The reading must be at least 1 MHz, so 0 or 0.5 is treated as no clock telemetry.
        if (
            liveCpuFrequencyMhz is null ||
            !double.IsFinite(liveCpuFrequencyMhz.Value) ||
            liveCpuFrequencyMhz.Value < 1d)
        {
            return null;
        }

        SentinelProfileLoadResult load = _store.Load();
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return null;
        }

        SentinelPerformanceProfile? stale = load.Profiles.FirstOrDefault(profile =>
            profile.Type == SentinelProfileType.GameBoost &&
            profile.Status == SentinelProfileStatus.Unavailable &&
            !profile.Reasons.Any(reason => reason.Code == SentinelProfileReasonCode.ThermalTelemetryUnavailable));
        if (stale is null || (
            stale.Capabilities.CanTuneCpu == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanTuneGpu == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanTunePower == CapabilitySupport.Unsupported &&
            stale.Capabilities.CanControlFans != CapabilitySupport.Supported))
        {
            return null;
        }

        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Only InsufficientCapabilities is removed, and Capabilities stay unchanged, unlike the
        // thermal heal, which marks thermal telemetry Supported.
        SentinelProfileReason[] reasons = stale.Reasons
            .Where(reason => reason.Code != SentinelProfileReasonCode.InsufficientCapabilities)
            .Append(new SentinelProfileReason(
                SentinelProfileReasonCode.StabilityValidationRequired,
                "Stability validation is required before GameBoost can be activated."))
            .ToArray();
        SentinelPerformanceProfile healed = stale with
        {
            Status = SentinelProfileStatus.RequiresValidation,
            UpdatedAtUtc = now,
            Requirements = new SentinelProfileRequirements(
                RequiresThermalMonitoring: true,
                RequiresPowerMonitoring: false,
                RequiresStabilityValidation: true,
                RequiresHardwareValidation: true),
            Reasons = reasons,
            InvalidationReason = null,
            TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated)
        };
        SentinelProfileSaveResult save = _store.Save(load.Profiles.Select(profile =>
            string.Equals(profile.Id, stale.Id, StringComparison.OrdinalIgnoreCase) ? healed : profile).ToArray());
        return save.Success ? healed : null;
    }

    /// <summary>
    /// Sends every Validated GameBoost profile back to RequiresValidation and discards its tuning.
    /// Profiles of other types or statuses are left alone.
    /// </summary>
    public SentinelProfileOperationResult ResetGameBoostTuning(DateTime? nowUtc = null)
    {
        SentinelProfileLoadResult load = _store.Load();
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return PromotionFailure(load.Warning ?? "Magasin de profils invalide.");
        }

        DateTime now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // The lambda sets this flag, and it is read only after ToArray has run the lambda over
        // every profile, so the check below sees the final value.
        bool changed = false;
        SentinelPerformanceProfile[] profiles = load.Profiles.Select(profile =>
        {
            if (profile.Type != SentinelProfileType.GameBoost ||
                profile.Status != SentinelProfileStatus.Validated)
            {
                return profile;
            }

            changed = true;
            // Both the validated reason and any pending stability reason are removed before one is
            // appended, so each reset profile ends with exactly one StabilityValidationRequired
            // reason.
            SentinelProfileReason[] reasons = profile.Reasons
                .Where(reason =>
                    reason.Code != SentinelProfileReasonCode.PerformanceLabValidated &&
                    reason.Code != SentinelProfileReasonCode.StabilityValidationRequired)
                .Append(new SentinelProfileReason(
                    SentinelProfileReasonCode.StabilityValidationRequired,
                    "Stability validation is required before GameBoost can be activated."))
                .ToArray();
            return profile with
            {
                Status = SentinelProfileStatus.RequiresValidation,
                UpdatedAtUtc = now,
                Reasons = reasons,
                InvalidationReason = null,
                TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated)
            };
        }).ToArray();
        // Nothing is written when no profile qualified, and the result reports success.
        if (!changed)
        {
            return new SentinelProfileOperationResult(
                load.Profiles,
                new SentinelProfileSaveResult(true),
                Array.Empty<string>());
        }

        SentinelProfileSaveResult save = _store.Save(profiles);
        // If the save fails, the loaded profiles are returned, as in promotion.
        return new SentinelProfileOperationResult(
            save.Success ? profiles : load.Profiles,
            save,
            save.Success ? Array.Empty<string>() : new[] { save.Error ?? "Réinitialisation du profil GameBoost impossible." });
    }

    /// <summary>
    /// Returns the GameBoost profile that is Validated and holds a validated tuning, picking the
    /// one with the latest UpdatedAtUtc. Returns null if the store is not Valid or no profile
    /// qualifies. On a timestamp tie, the stable sort keeps the profile that comes first in the
    /// store.
    /// </summary>
    public SentinelPerformanceProfile? GetValidatedGameBoostProfile()
    {
        SentinelProfileLoadResult load = _store.Load();
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return null;
        }

        return load.Profiles
            .Where(profile =>
                profile.Type == SentinelProfileType.GameBoost &&
                profile.Status == SentinelProfileStatus.Validated &&
                profile.TuningDefinition.Status == SentinelTuningStatus.Validated &&
                profile.TuningDefinition.ValidatedTuning is not null)
            .OrderByDescending(profile => profile.UpdatedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Puts the same message in the failed save result and the warning list. The profiles default
    /// to empty when the caller does not pass the loaded list.
    /// </summary>
    private static SentinelProfileOperationResult PromotionFailure(
        string warning,
        IReadOnlyList<SentinelPerformanceProfile>? profiles = null) =>
        new(
            profiles ?? Array.Empty<SentinelPerformanceProfile>(),
            new SentinelProfileSaveResult(false, warning),
            new[] { warning });

    /// <summary>
    /// Reports whether the tuning sets anything at all. Missing CPU, GPU, power or fan parts count
    /// as unset, and a fan strategy id made only of whitespace does not count.
    /// </summary>
    private static bool HasValidatedValue(SentinelValidatedTuning tuning) =>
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
    /// Unset values and missing parts count as finite, so this rejects only a value that is set to
    /// NaN or an infinity. The fan id is not checked here.
    /// </summary>
    private static bool HasOnlyFiniteNumbers(SentinelValidatedTuning tuning) =>
        IsFinite(tuning.Cpu?.FrequencyOffsetMhz) &&
        IsFinite(tuning.Cpu?.VoltageOffsetMillivolts) &&
        IsFinite(tuning.Cpu?.PackagePowerTrackingWatts) &&
        IsFinite(tuning.Cpu?.ThermalDesignCurrentAmps) &&
        IsFinite(tuning.Cpu?.ElectricalDesignCurrentAmps) &&
        IsFinite(tuning.Gpu?.CoreClockOffsetMhz) &&
        IsFinite(tuning.Gpu?.MemoryClockOffsetMhz) &&
        IsFinite(tuning.Gpu?.VoltageOffsetMillivolts) &&
        IsFinite(tuning.Power?.PowerLimitPercent);

    private static bool IsFinite(double? value) => value is null || double.IsFinite(value.Value);

    /// <summary>
    /// Compares field by field, so a missing part equals a part whose fields are all unset. For
    /// example, a null Cpu matches a Cpu with every offset null.
    /// </summary>
    private static bool SameTuning(SentinelValidatedTuning left, SentinelValidatedTuning right) =>
        Same(left.Cpu?.FrequencyOffsetMhz, right.Cpu?.FrequencyOffsetMhz) &&
        Same(left.Cpu?.VoltageOffsetMillivolts, right.Cpu?.VoltageOffsetMillivolts) &&
        Same(left.Cpu?.PackagePowerTrackingWatts, right.Cpu?.PackagePowerTrackingWatts) &&
        Same(left.Cpu?.ThermalDesignCurrentAmps, right.Cpu?.ThermalDesignCurrentAmps) &&
        Same(left.Cpu?.ElectricalDesignCurrentAmps, right.Cpu?.ElectricalDesignCurrentAmps) &&
        Same(left.Gpu?.CoreClockOffsetMhz, right.Gpu?.CoreClockOffsetMhz) &&
        Same(left.Gpu?.MemoryClockOffsetMhz, right.Gpu?.MemoryClockOffsetMhz) &&
        Same(left.Gpu?.VoltageOffsetMillivolts, right.Gpu?.VoltageOffsetMillivolts) &&
        Same(left.Power?.PowerLimitPercent, right.Power?.PowerLimitPercent) &&
        string.Equals(left.Fans?.ValidatedStrategyId, right.Fans?.ValidatedStrategyId, StringComparison.Ordinal);

    /// <summary>
    /// Compares exact bit patterns rather than using ==. As a result, 0.0 and -0.0 count as
    /// different, and a NaN equals a NaN with identical bits. Two unset values are equal, and one
    /// unset value never equals one that is set.
    /// </summary>
    private static bool Same(double? left, double? right) =>
        left.HasValue && right.HasValue
            ? BitConverter.DoubleToInt64Bits(left.Value) == BitConverter.DoubleToInt64Bits(right.Value)
            : left.HasValue == right.HasValue;

    /// <summary>
    /// Marks the profile Invalidated and discards its tuning, and appends the reason without
    /// checking for an existing one with the same code. Callers decide the invalidation string and
    /// the code separately.
    /// </summary>
    private static SentinelPerformanceProfile Invalidate(
        SentinelPerformanceProfile profile,
        string invalidationReason,
        SentinelProfileReasonCode code,
        string message,
        DateTime now) =>
        profile with
        {
            Status = SentinelProfileStatus.Invalidated,
            UpdatedAtUtc = now,
            InvalidationReason = invalidationReason,
            Reasons = profile.Reasons.Append(new SentinelProfileReason(code, message)).ToArray(),
            TuningDefinition = new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated)
        };

    /// <summary>
    /// Appends the reason only if no reason with that code exists, but always updates the
    /// timestamp. A repeated call therefore changes UpdatedAtUtc even when the reasons stay the
    /// same.
    /// </summary>
    private static SentinelPerformanceProfile AddReason(
        SentinelPerformanceProfile profile,
        SentinelProfileReasonCode code,
        string message,
        DateTime now) =>
        profile with
        {
            UpdatedAtUtc = now,
            Reasons = profile.Reasons.Any(reason => reason.Code == code)
                ? profile.Reasons
                : profile.Reasons.Append(new SentinelProfileReason(code, message)).ToArray()
        };
}
