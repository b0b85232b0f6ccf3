/*
 * Decides whether a pending CPU recovery journal can be cleared by checking a fixed series of
 * gates, each of which returns early with a result explaining the refusal. The injected journal is
 * loaded once and cleared at most once; the profile service and codec registry are only read. The
 * gates run in a fixed order: the CPU provider is resolved, the journal entry is loaded, its
 * profile is checked, its snapshot is decoded, and live CPU values are read and compared. Snapshot
 * and observed figures are added to the result as soon as each becomes known, so callers can show
 * the gap on a mismatch.
 */
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Outcome of the isolated, standalone CPU recovery journal reconciliation service. It
/// performs NO profile apply, NO SMU Set, NO settle, NO rollback. It reads the current CPU
/// state independently (PM table read only, through
/// <see cref="PawnIoAmdCpuTuningProvider.CaptureCurrentState"/>), compares it to the
/// journal's snapshot, and clears the journal only on an independent confirmed exact match.
/// </summary>
public sealed record CpuRecoveryJournalReconciliationResult(
    CpuRecoveryReconciliationStatus Status,
    bool JournalCleared,
    string? ProfileId,
    string Reason,
    string? Error = null,
    double? SnapshotPackagePowerTrackingWatts = null,
    double? SnapshotThermalDesignCurrentAmps = null,
    double? SnapshotElectricalDesignCurrentAmps = null,
    double? ObservedPackagePowerTrackingWatts = null,
    double? ObservedThermalDesignCurrentAmps = null,
    double? ObservedElectricalDesignCurrentAmps = null);

/// <summary>
/// Minimal isolated reconciliation path that recovers a CPU-only
/// GameBoostTuningRecoveryJournal after a crash or power loss. Reuses only: a provider, the
/// journal, the codec registry, and the profile service. It follows the exact validated
/// sequence (CPU provider present -> journal Valid + non-empty -> profile found + CPU-only ->
/// snapshot decoded + complete CPU -> independent PM table read complete -> exact comparison
/// -> Clear), then stops. It deliberately does NOT touch fans, displays,
/// profile/runtime machine settings, active mode, UI, runtime config, or DTO. No hardware
/// write happens: only the final GameBoostTuningRecoveryJournal.Clear. Any anomaly or
/// unreadable state leaves the journal on disk and refuses.
/// </summary>
public sealed class CpuRecoveryJournalReconciliationService
{
    /// <summary>
    /// Absolute tolerance applied alike to watts and amps: a snapshot of 88.000 W against an
    /// observed 88.005 W matches (difference 0.005), while 88.020 W does not (difference 0.02).
    /// </summary>
    private const double ComparisonTolerance = 0.01;

    /// <summary>
    /// Used both to locate the CPU provider and as the context passed to the codec registry, so
    /// decoding sees the same provider, whether combined or CPU-only.
    /// </summary>
    private readonly IGameBoostTuningProvider _provider;
    private readonly GameBoostTuningRecoveryJournal _journal;
    private readonly GameBoostTuningRecoveryCodecRegistry _codecs;
    private readonly SentinelProfileService _profileService;

    public CpuRecoveryJournalReconciliationService(
        IGameBoostTuningProvider provider,
        GameBoostTuningRecoveryJournal journal,
        SentinelProfileService profileService,
        GameBoostTuningRecoveryCodecRegistry? codecs = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        // Without an injected registry a fresh default one is built, so callers and tests can
        // substitute their own codecs.
        _codecs = codecs ?? new GameBoostTuningRecoveryCodecRegistry();
    }

    /// <summary>
    /// Each refusal below is returned as a result rather than thrown, and only the final path
    /// reports JournalCleared as true.
    /// </summary>
    public CpuRecoveryJournalReconciliationResult Reconcile()
    {
        // A combined provider counts only if its inner CPU provider is the PawnIO AMD type; any
        // other provider shape yields null. Because this runs before the journal is loaded, a
        // missing CPU provider reports Blocked even when no journal exists, rather than NoJournal.
        var cpuProvider = _provider is CombinedGpuCpuTuningProvider combined
            ? combined.CpuProvider as PawnIoAmdCpuTuningProvider
            : _provider as PawnIoAmdCpuTuningProvider;

        if (cpuProvider is null)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: null,
                Reason: "Provider CPU PawnIO indisponible (absent ou non initialise) - reconciliation impossible. Journal inchange.");
        }

        var load = _journal.Load();
        // NotFound is the only status that maps to NoJournal; every other non-Valid status falls
        // through to Blocked below.
        if (load.Status == GameBoostRecoveryJournalStatus.NotFound)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.NoJournal,
                JournalCleared: false,
                ProfileId: null,
                Reason: "Aucun journal GameBoost pending. Rien a reconcilier.");
        }

        // A Valid status with a null entry is still refused, so the code after this block can rely
        // on a non-null entry.
        if (load.Status != GameBoostRecoveryJournalStatus.Valid || load.Entry is null)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: null,
                Reason: "Journal GameBoost illisible ou invalide - reconciliation refusee, journal inchange (RecoveryRequired persiste).",
                Error: load.Warning);
        }

        var entry = load.Entry;

        // A null profile covers three cases that are not told apart here: a blank profile id, an
        // unreadable profile store, or no profile with that id.
        var profile = FindProfile(_profileService, entry.ProfileId);
        var validatedTuning = profile?.TuningDefinition.ValidatedTuning;
        if (validatedTuning is null || !IsCpuOnlyTuning(validatedTuning))
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: entry.ProfileId,
                Reason: "Profil GameBoost introuvable ou tuning associe non exclusivement CPU - reconciliation refusee par prudence (le GPU pourrait etre le domaine reellement en attente de restauration). Journal inchange, RecoveryRequired persiste.");
        }

        // The codec id stored in the journal selects the decoder. A combined snapshot contributes
        // only its CPU part, and only when that part is an AMD CPU snapshot; any other snapshot
        // type gives null.
        var decoded = _codecs.Decode(entry.SnapshotCodecId, _provider, entry.SnapshotJson);
        var snapshotCpu = decoded.Snapshot switch
        {
            CombinedGpuCpuTuningSnapshot combinedSnapshot => combinedSnapshot.Cpu as AmdCpuTuningSnapshot,
            AmdCpuTuningSnapshot cpu => cpu,
            _ => null,
        };

        // Success and the presence of a CPU part are both required; the error text falls back to
        // the decoder's reason when no error is set.
        if (!decoded.Success || snapshotCpu is null)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: entry.ProfileId,
                Reason: "Snapshot du journal illisible ou sans portion CPU - reconciliation refusee, journal inchange (RecoveryRequired persiste).",
                Error: decoded.Error ?? decoded.Reason);
        }

        // The live read must return an AMD CPU snapshot directly, not a combined one. From this
        // point on, results also carry the snapshot figures.
        var observed = cpuProvider.CaptureCurrentState();
        if (!observed.Success || observed.Snapshot is not AmdCpuTuningSnapshot observedCpu)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: entry.ProfileId,
                Reason: "Lecture PM table independante impossible - reconciliation refusee, journal inchange (RecoveryRequired persiste).",
                Error: observed.Error ?? observed.Reason,
                SnapshotPackagePowerTrackingWatts: snapshotCpu.PackagePowerTrackingWatts,
                SnapshotThermalDesignCurrentAmps: snapshotCpu.ThermalDesignCurrentAmps,
                SnapshotElectricalDesignCurrentAmps: snapshotCpu.ElectricalDesignCurrentAmps);
        }

        // Only these three limits are compared; the frequency and voltage offsets that the profile
        // may set are not checked against the live state. Evaluation stops at the first field that
        // differs.
        var fieldsMatch = ValuesMatch(snapshotCpu.PackagePowerTrackingWatts, observedCpu.PackagePowerTrackingWatts)
            && ValuesMatch(snapshotCpu.ThermalDesignCurrentAmps, observedCpu.ThermalDesignCurrentAmps)
            && ValuesMatch(snapshotCpu.ElectricalDesignCurrentAmps, observedCpu.ElectricalDesignCurrentAmps);

        if (!fieldsMatch)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Mismatch,
                JournalCleared: false,
                ProfileId: entry.ProfileId,
                Reason: "Etat materiel CPU actuel different du snapshot du journal - AUCUN Set effectue, journal conserve (RecoveryRequired persiste).",
                SnapshotPackagePowerTrackingWatts: snapshotCpu.PackagePowerTrackingWatts,
                SnapshotThermalDesignCurrentAmps: snapshotCpu.ThermalDesignCurrentAmps,
                SnapshotElectricalDesignCurrentAmps: snapshotCpu.ElectricalDesignCurrentAmps,
                ObservedPackagePowerTrackingWatts: observedCpu.PackagePowerTrackingWatts,
                ObservedThermalDesignCurrentAmps: observedCpu.ThermalDesignCurrentAmps,
                ObservedElectricalDesignCurrentAmps: observedCpu.ElectricalDesignCurrentAmps);
        }

        // Clearing happens only after all three fields match; this is the one write the method
        // performs.
        var cleared = _journal.Clear();
        // If clearing fails, the result is Blocked with JournalCleared false, even though the
        // hardware matched, so the journal stays pending for a later attempt.
        if (!cleared.Success)
        {
            return new CpuRecoveryJournalReconciliationResult(
                CpuRecoveryReconciliationStatus.Blocked,
                JournalCleared: false,
                ProfileId: entry.ProfileId,
                Reason: "Etat materiel confirme identique au journal, mais le journal n'a pas pu etre efface - RecoveryRequired persiste.",
                Error: cleared.Error,
                SnapshotPackagePowerTrackingWatts: snapshotCpu.PackagePowerTrackingWatts,
                SnapshotThermalDesignCurrentAmps: snapshotCpu.ThermalDesignCurrentAmps,
                SnapshotElectricalDesignCurrentAmps: snapshotCpu.ElectricalDesignCurrentAmps,
                ObservedPackagePowerTrackingWatts: observedCpu.PackagePowerTrackingWatts,
                ObservedThermalDesignCurrentAmps: observedCpu.ThermalDesignCurrentAmps,
                ObservedElectricalDesignCurrentAmps: observedCpu.ElectricalDesignCurrentAmps);
        }

        return new CpuRecoveryJournalReconciliationResult(
            CpuRecoveryReconciliationStatus.Reconciled,
            JournalCleared: true,
            ProfileId: entry.ProfileId,
            Reason: "Etat materiel CPU confirme identique au snapshot du journal par lecture PM table independante - journal efface sans aucune ecriture SMU.",
            SnapshotPackagePowerTrackingWatts: snapshotCpu.PackagePowerTrackingWatts,
            SnapshotThermalDesignCurrentAmps: snapshotCpu.ThermalDesignCurrentAmps,
            SnapshotElectricalDesignCurrentAmps: snapshotCpu.ElectricalDesignCurrentAmps,
            ObservedPackagePowerTrackingWatts: observedCpu.PackagePowerTrackingWatts,
            ObservedThermalDesignCurrentAmps: observedCpu.ThermalDesignCurrentAmps,
            ObservedElectricalDesignCurrentAmps: observedCpu.ElectricalDesignCurrentAmps);
    }

    /// <summary>
    /// Two nulls count as a match and exactly one null as a mismatch. For example, a snapshot
    /// without a TDC value matches an observation without one, but not an observation of 60 A.
    /// </summary>
    private static bool ValuesMatch(double? expected, double? observed)
    {
        if (expected is null && observed is null)
        {
            return true;
        }

        if (expected is null || observed is null)
        {
            return false;
        }

        return Math.Abs(expected.Value - observed.Value) <= ComparisonTolerance;
    }

    /// <summary>
    /// Requires at least one CPU field and no GPU-side field, so a tuning with no values at all is
    /// treated as not CPU-only and is refused.
    /// </summary>
    private static bool IsCpuOnlyTuning(SentinelValidatedTuning tuning)
    {
        return HasCpuValue(tuning) && !HasGpuValue(tuning);
    }

    private static bool HasCpuValue(SentinelValidatedTuning tuning)
    {
        return tuning.Cpu?.FrequencyOffsetMhz is not null
            || tuning.Cpu?.VoltageOffsetMillivolts is not null
            || tuning.Cpu?.PackagePowerTrackingWatts is not null
            || tuning.Cpu?.ThermalDesignCurrentAmps is not null
            || tuning.Cpu?.ElectricalDesignCurrentAmps is not null;
    }

    /// <summary>
    /// Power limit percent and a fan strategy id count on the GPU side, so a profile that pairs CPU
    /// limits with a fan strategy is refused. A fan strategy id that is blank or whitespace does
    /// not count.
    /// </summary>
    private static bool HasGpuValue(SentinelValidatedTuning tuning)
    {
        return tuning.Gpu?.CoreClockOffsetMhz is not null
            || tuning.Gpu?.MemoryClockOffsetMhz is not null
            || tuning.Gpu?.VoltageOffsetMillivolts is not null
            || tuning.Power?.PowerLimitPercent is not null
            || !string.IsNullOrWhiteSpace(tuning.Fans?.ValidatedStrategyId);
    }

    /// <summary>
    /// Reloads the whole profile store on every call, with no caching in this class.
    /// </summary>
    private static SentinelPerformanceProfile? FindProfile(SentinelProfileService service, string profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return null;
        }

        var load = service.LoadProfiles();
        // An unreadable store returns null, so the caller reports it the same way as a missing
        // profile.
        if (load.Status != SentinelProfileStoreStatus.Valid)
        {
            return null;
        }

        // Ids are compared ignoring case, and the first match wins when several profiles differ
        // only by case.
        return load.Profiles.FirstOrDefault(profile => string.Equals(profile.Id, profileId, StringComparison.OrdinalIgnoreCase));
    }
}
