/*
 * Decides whether the hardware first-run flow is needed and, when asked, carries it out. Both
 * paths load the persisted hardware baseline and, if that baseline is complete and valid, run a
 * quick identity check; they then check that a full, matching set of performance profiles exists.
 * RunAsync falls back to a full capability scan when needed: it saves the scan as pending,
 * prepares profiles from it, and commits the pending scan only after the profiles are saved.
 * EvaluateAsync and RunAsync share one semaphore, so only one of them proceeds at a time. RunAsync
 * returns failures and cancellation as FirstRunResult values carrying warnings, errors and issues.
 */
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.Hardware.FirstRun;

/// <summary>
/// Ties together the scanner, the identity service and the profile service. Instances must be
/// disposed, which also releases the scanner when this object created it.
/// </summary>
public sealed class SentinelFirstRunCoordinator : IDisposable
{
    private readonly HardwareCapabilityScanner _scanner;
    private readonly HardwareIdentityService _identityService;
    private readonly SentinelProfileService _profileService;
    /// <summary>
    /// Clock used for every timestamp and for profile generation, so tests can inject a fixed time.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// True only for the parameterless constructor and CreateForDataDirectory, which build their
    /// own scanner. It tells Dispose whether to dispose the scanner.
    /// </summary>
    private readonly bool _ownsScanner;
    /// <summary>
    /// Gate with a single slot, held for the whole of EvaluateAsync or RunAsync, so two calls never
    /// interleave loads, scans and commits.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Uses default services and the system clock, and owns the scanner it creates.
    /// </summary>
    public SentinelFirstRunCoordinator()
        : this(
            new HardwareCapabilityScanner(),
            new HardwareIdentityService(),
            new SentinelProfileService(),
            () => DateTime.UtcNow,
            ownsScanner: true)
    {
    }

    /// <summary>
    /// Injected services stay owned by the caller, so Dispose leaves the scanner alone. A null
    /// clock falls back to DateTime.UtcNow.
    /// </summary>
    public SentinelFirstRunCoordinator(
        HardwareCapabilityScanner scanner,
        HardwareIdentityService identityService,
        SentinelProfileService profileService,
        Func<DateTime>? utcNow = null)
        : this(scanner, identityService, profileService, utcNow, ownsScanner: false)
    {
    }

    /// <summary>
    /// Places both stores under one root. For example, " data " is trimmed and made absolute, then
    /// joined with Hardware/hardware-profile.json and Profiles/performance-profiles.json.
    /// </summary>
    public static SentinelFirstRunCoordinator CreateForDataDirectory(string dataDirectory)
    {
        // Null, empty or whitespace-only paths throw before any store is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        string root = Path.GetFullPath(dataDirectory.Trim());
        return new SentinelFirstRunCoordinator(
            new HardwareCapabilityScanner(),
            new HardwareIdentityService(new HardwareIdentityStore(Path.Combine(root, "Hardware", "hardware-profile.json"))),
            new SentinelProfileService(store: new SentinelProfileStore(Path.Combine(root, "Profiles", "performance-profiles.json"))),
            () => DateTime.UtcNow,
            ownsScanner: true);
    }

    private SentinelFirstRunCoordinator(
        HardwareCapabilityScanner scanner,
        HardwareIdentityService identityService,
        SentinelProfileService profileService,
        Func<DateTime>? utcNow,
        bool ownsScanner)
    {
        // Each service is checked for null here, so every public constructor throws
        // ArgumentNullException for a missing service.
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _ownsScanner = ownsScanner;
    }

    /// <summary>
    /// Reads the stored checkup state directly, without a quick check and without taking the run
    /// gate.
    /// </summary>
    public HardwareCheckupState GetPersistedHardwareState()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _identityService.LoadState().State.State;
    }

    /// <summary>
    /// Reports what RunAsync would need without scanning. For example, identical hardware with a
    /// missing profile type gives RequiresFirstRunUi true and RequiresFullScan false. Changed
    /// hardware makes both true.
    /// </summary>
    public async Task<FirstRunEvaluationResult> EvaluateAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A cancelled wait throws before the try block, so the finally never releases a slot that
        // was never taken.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HardwareIdentityLoadResult loaded = _identityService.LoadState();
            List<string> warnings = [];
            List<string> errors = [];
            if (loaded.Warning != null) warnings.Add(loaded.Warning);

            // A missing or incomplete baseline skips the quick check and demands both the UI and a
            // full scan.
            if (!IsCompleteValidBaseline(loaded.State))
            {
                return new FirstRunEvaluationResult(
                    RequiresFirstRunUi: true,
                    RequiresFullScan: true,
                    HardwareIdentityState: loaded.State.State,
                    QuickCheckStatus: null,
                    HardwareChangeResult: null,
                    Warnings: warnings,
                    Errors: errors,
                    EvaluatedAtUtc: _utcNow().ToUniversalTime());
            }

            QuickHardwareIdentityCheckResult quick = await _identityService.QuickHardwareIdentityCheckAsync(cancellationToken)
                .ConfigureAwait(false);
            warnings.AddRange(quick.Warnings);
            errors.AddRange(quick.Errors);
            bool identical = quick.Status == QuickHardwareIdentityStatus.Identical;
            // Profiles are loaded only when the hardware is identical. The null-forgiving
            // Fingerprint access relies on the baseline check above.
            bool profilesComplete = identical && HasCompleteActiveProfileSet(
                _profileService.LoadProfiles(),
                loaded.State.Fingerprint!.CriticalSha256);

            return new FirstRunEvaluationResult(
                RequiresFirstRunUi: !identical || !profilesComplete,
                RequiresFullScan: !identical,
                HardwareIdentityState: quick.CheckupState,
                QuickCheckStatus: quick.Status,
                HardwareChangeResult: quick.Change,
                Warnings: warnings,
                Errors: errors,
                EvaluatedAtUtc: _utcNow().ToUniversalTime());
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Performs the first run and reports progress that never goes backwards. Percent bands are
    /// roughly: 0–5 preamble, 5–75 scan, 78 saving, 84–88 profiles, 95–100 finalizing.
    /// </summary>
    public async Task<FirstRunResult> RunAsync(IProgress<FirstRunProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Every progress update below goes through this wrapper so later stages can't show a lower
        // percent.
        MonotonicProgress reporter = new(progress);
        try
        {
            // The wait sits in its own try block so a cancellation here returns a Cancelled
            // result. The gate isn't held at this point, and the outer finally isn't reached yet.
            await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            HardwareCheckupState state = _identityService.LoadState().State.State;
            reporter.Complete(FirstRunState.Cancelled, "Check-up matériel interrompu.");
            return CancelledResult(state, requiresFullScan: false);
        }

        // These locals collect state across all exit paths, so Fatal and the catch blocks can
        // return whatever was gathered before the failure.
        bool fullScanStarted = false;
        bool requiresFirstRunUi = false;
        HardwareCapabilityScanResult? scan = null;
        HardwareChangeResult? change = null;
        List<string> warnings = [];
        List<string> errors = [];
        List<FirstRunIssue> issues = [];

        try
        {
            reporter.Report(FirstRunState.NotStarted, 0, "Initialisation de Sentinel...");
            reporter.Report(FirstRunState.CheckingExistingState, 3, "Vérification de la configuration existante...");

            HardwareIdentityLoadResult initial = _identityService.LoadState();
            if (initial.Warning != null) AddWarning("HardwareIdentity", initial.Warning, warnings, issues);
            SentinelProfileLoadResult initialProfiles = _profileService.LoadProfiles();

            // Fast path: a valid baseline, identical hardware and a complete profile set finish
            // without scanning.
            if (IsCompleteValidBaseline(initial.State))
            {
                reporter.Report(FirstRunState.QuickHardwareCheck, 5, "Vérification rapide du matériel...");
                QuickHardwareIdentityCheckResult quick = await _identityService.QuickHardwareIdentityCheckAsync(cancellationToken)
                    .ConfigureAwait(false);
                AddQuickMessages(quick, warnings, errors, issues);
                if (quick.Status == QuickHardwareIdentityStatus.Identical)
                {
                    if (HasCompleteActiveProfileSet(initialProfiles, initial.State.Fingerprint!.CriticalSha256))
                    {
                        reporter.Report(FirstRunState.Finalizing, 95, "Finalisation...");
                        // Any warning or error, including ones from the quick check, downgrades
                        // the result to CompletedWithWarnings.
                        FirstRunState completedState = warnings.Count > 0 || errors.Count > 0
                            ? FirstRunState.CompletedWithWarnings
                            : FirstRunState.Completed;
                        reporter.Complete(completedState, "Configuration Sentinel terminée.");
                        return CreateResult(
                            completedState,
                            requiresFirstRunUi: false,
                            requiresFullScan: false,
                            scan: null,
                            identityState: HardwareCheckupState.Valid,
                            change: quick.Change,
                            profiles: initialProfiles.Profiles,
                            warnings,
                            errors,
                            issues);
                    }

                    // Hardware matches but profiles are incomplete, so profiles are rebuilt from
                    // the stored baseline instead of rescanning.
                    requiresFirstRunUi = true;
                    FirstRunResult? recovered = RecoverProfilesFromBaseline(initial.State, initialProfiles, reporter, warnings, errors, issues);
                    if (recovered != null) return recovered;
                }
                else
                {
                    requiresFirstRunUi = true;
                    // Keeps the quick-check change so a result can report it even if the scan
                    // fails before a fresh comparison.
                    change = quick.Change;
                }
            }
            else
            {
                requiresFirstRunUi = true;
            }

            // Set before the first write, so both catch blocks know to mark the scan interrupted.
            fullScanStarted = true;
            // State is marked before scanning begins. If this write fails, the run stops before
            // the scanner is invoked.
            HardwareIdentitySaveResult interrupted = _identityService.MarkScanInterrupted();
            if (!interrupted.Success)
            {
                return Fatal("HardwareIdentity", "Impossible de préparer le check-up matériel : " + interrupted.Error,
                    requiresFirstRunUi, true, scan, change, reporter, warnings, errors, issues);
            }

            reporter.Report(FirstRunState.FullHardwareScan, 5, FirstRunMessages.ForHardwareStage(HardwareCheckupStage.Initializing));
            HardwareProgressRelay hardwareProgress = new(reporter);
            // The relay maps scanner percentages into the 5–75 band of overall progress.
            scan = await _scanner.ScanAsync(hardwareProgress, cancellationToken).ConfigureAwait(false);
            AddScanMessages(scan, warnings, errors, issues);

            // A missing CPU is fatal even when the scan status is not Failed. When both conditions
            // hold, the CPU message is the one reported.
            if (scan.Status == HardwareCapabilityStatus.Failed || scan.Snapshot.Cpu is null)
            {
                string reason = scan.Snapshot.Cpu is null
                    ? "Le processeur n'a pas pu être identifié."
                    : "Le scanner matériel n'a produit aucune donnée exploitable.";
                return Fatal("HardwareCapabilityScanner", reason, requiresFirstRunUi, true, scan, change, reporter, warnings, errors, issues);
            }

            HardwareIdentitySnapshot identity = HardwareFingerprintBuilder.CreateIdentity(scan.Snapshot);
            HardwareFingerprint fingerprint = HardwareFingerprintBuilder.Compute(identity);
            // When a stored identity exists, a comparison against the fresh identity replaces the
            // quick-check change.
            if (initial.State.Identity != null)
            {
                change = HardwareIdentityComparer.Compare(initial.State.Identity, identity);
            }

            reporter.Report(FirstRunState.SavingHardwareProfile, 78, "Sauvegarde de la configuration matérielle...");
            // The scan is saved as pending first. CommitPendingScan below is reached only after
            // profiles are saved, so a profile failure returns before the commit.
            HardwareIdentitySaveResult pending = _identityService.SavePendingScan(scan);
            if (!pending.Success)
            {
                return Fatal("HardwareIdentity", "Impossible de sauvegarder le profil matériel préparé : " + pending.Error,
                    requiresFirstRunUi, true, scan, change, reporter, warnings, errors, issues);
            }

            reporter.Report(FirstRunState.AnalyzingCompatibility, 84, "Analyse de la compatibilité...");
            SentinelProfileOperationResult profileResult = PrepareProfiles(initialProfiles, scan.Snapshot, fingerprint, change, reporter);
            foreach (string warning in profileResult.Warnings) AddWarning("Profiles", warning, warnings, issues);
            if (!profileResult.SaveResult.Success)
            {
                return Fatal("Profiles", "Impossible de sauvegarder les profils Sentinel : " + profileResult.SaveResult.Error,
                    requiresFirstRunUi, true, scan, change, reporter, warnings, errors, issues, profileResult.Profiles);
            }

            reporter.Report(FirstRunState.Finalizing, 97, "Finalisation...");
            HardwareIdentitySaveResult commit = _identityService.CommitPendingScan();
            if (!commit.Success)
            {
                return Fatal("HardwareIdentity", "Impossible de valider la transaction First Run : " + commit.Error,
                    requiresFirstRunUi, true, scan, change, reporter, warnings, errors, issues, profileResult.Profiles);
            }

            // A Partial scan also yields CompletedWithWarnings even when no message was collected.
            FirstRunState finalState = warnings.Count > 0 || errors.Count > 0
                || scan.Status == HardwareCapabilityStatus.Partial
                    ? FirstRunState.CompletedWithWarnings
                    : FirstRunState.Completed;
            reporter.Complete(finalState, "Configuration Sentinel terminée.");
            return CreateResult(finalState, requiresFirstRunUi, true, scan, HardwareCheckupState.Valid,
                change, profileResult.Profiles, warnings, errors, issues);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (fullScanStarted)
            {
                // A failure to mark the interruption is recorded as a warning, not an error, so
                // the result stays Cancelled.
                HardwareIdentitySaveResult interrupted = _identityService.MarkScanInterrupted();
                if (!interrupted.Success && interrupted.Error is not null)
                    AddWarning(
                        "HardwareIdentity",
                        interrupted.Error,
                        warnings,
                        issues);
            }

            reporter.Complete(FirstRunState.Cancelled, "Check-up matériel interrompu.");
            // State is reread after marking, so the result reflects what is now persisted.
            HardwareCheckupState state = _identityService.LoadState().State.State;
            return CreateResult(FirstRunState.Cancelled, requiresFirstRunUi, fullScanStarted, scan, state, change,
                Array.Empty<SentinelPerformanceProfile>(), warnings, errors, issues);
        }
        catch (Exception exception)
        {
            // The result of this interruption write is ignored here. The exception message is what
            // gets reported.
            if (fullScanStarted)
            {
                _identityService.MarkScanInterrupted();
            }

            // GetBaseException surfaces the innermost exception's message, for example the cause
            // wrapped by an aggregate.
            return Fatal("FirstRunCoordinator", exception.GetBaseException().Message,
                requiresFirstRunUi, fullScanStarted, scan, change, reporter, warnings, errors, issues);
        }
        finally
        {
            // Releases the slot taken at the top, on success, failure and cancellation alike.
            _runGate.Release();
        }
    }

    /// <summary>
    /// Rebuilds profiles from the stored capability snapshot and fingerprint without scanning. It
    /// wraps the work in the same mark-then-commit sequence as a full scan, and reports
    /// RequiresFullScan false and no hardware change.
    /// </summary>
    private FirstRunResult? RecoverProfilesFromBaseline(
        HardwareCheckupPersistedState baseline,
        SentinelProfileLoadResult loadedProfiles,
        MonotonicProgress reporter,
        List<string> warnings,
        List<string> errors,
        List<FirstRunIssue> issues)
    {
        HardwareIdentitySaveResult interrupted = _identityService.MarkScanInterrupted();
        if (!interrupted.Success)
            return Fatal(
                "HardwareIdentity",
                "Impossible de préparer la récupération des profils : " + interrupted.Error,
                true,
                false,
                null,
                null,
                reporter,
                warnings,
                errors,
                issues);

        reporter.Report(FirstRunState.GeneratingProfiles, 85, "Création des profils Sentinel...");
        // A valid store that already holds profiles is regenerated. An invalid or empty store gets
        // a fresh initial set.
        SentinelProfileOperationResult operation = loadedProfiles.Status == SentinelProfileStoreStatus.Valid && loadedProfiles.Profiles.Count > 0
            ? _profileService.RegenerateProfiles(baseline.CapabilitySnapshot, baseline.Fingerprint, _utcNow())
            : _profileService.GenerateInitialProfiles(baseline.CapabilitySnapshot, baseline.Fingerprint, _utcNow());
        foreach (string warning in operation.Warnings) AddWarning("Profiles", warning, warnings, issues);
        if (!operation.SaveResult.Success)
        {
            return Fatal(
                "Profiles",
                "Impossible de réparer les profils Sentinel : " + operation.SaveResult.Error,
                true,
                false,
                null,
                null,
                reporter,
                warnings,
                errors,
                issues,
                operation.Profiles);
        }

        reporter.Report(FirstRunState.Finalizing, 97, "Finalisation...");
        HardwareIdentitySaveResult commit = _identityService.CommitPendingScan();
        if (!commit.Success)
            return Fatal(
                "HardwareIdentity",
                "Impossible de valider la récupération des profils : " + commit.Error,
                true,
                false,
                null,
                null,
                reporter,
                warnings,
                errors,
                issues,
                operation.Profiles);

        // Only collected warnings decide between Completed and CompletedWithWarnings here.
        FirstRunState finalState = warnings.Count == 0
            ? FirstRunState.Completed
            : FirstRunState.CompletedWithWarnings;
        reporter.Complete(finalState, "Configuration Sentinel terminée.");
        return CreateResult(finalState, true, false, null, HardwareCheckupState.Valid, null,
            operation.Profiles, warnings, errors, issues);
    }

    /// <summary>
    /// Chooses the profile operation after a full scan. With no valid or non-empty store it
    /// generates initial profiles. On a hardware change it validates existing profiles and
    /// regenerates them if the change requires it. Otherwise it keeps a complete matching set or
    /// regenerates.
    /// </summary>
    private SentinelProfileOperationResult PrepareProfiles(
        SentinelProfileLoadResult existing,
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        HardwareChangeResult? change,
        MonotonicProgress reporter)
    {
        reporter.Report(FirstRunState.GeneratingProfiles, 88, "Création des profils Sentinel...");
        if (existing.Status != SentinelProfileStoreStatus.Valid || existing.Profiles.Count == 0)
        {
            return _profileService.GenerateInitialProfiles(hardware, fingerprint, _utcNow());
        }

        if (change?.HasChanged == true)
        {
            SentinelProfileOperationResult validation = _profileService.ValidateExistingProfilesAgainstHardware(change, _utcNow());
            // A failed validation save is returned as is, and the caller turns it into a Fatal
            // result.
            if (!validation.SaveResult.Success) return validation;
            if (RequiresProfileRegeneration(change))
            {
                return _profileService.RegenerateProfiles(hardware, fingerprint, _utcNow());
            }

            // Changes that don't require regeneration, such as a component outside CPU,
            // motherboard or removed GPU, keep the validated profiles.
            return validation;
        }

        if (HasCompleteActiveProfileSet(existing, fingerprint.CriticalSha256))
        {
            // Nothing is written. The successful save result lets the caller continue straight to
            // commit.
            return new SentinelProfileOperationResult(existing.Profiles, new SentinelProfileSaveResult(true),
                Array.Empty<string>());
        }

        return _profileService.RegenerateProfiles(hardware, fingerprint, _utcNow());
    }

    /// <summary>
    /// Uses exact ordinal matches on "CPU" and "Motherboard", plus any removed component whose name
    /// starts with "GPU:". An added GPU alone does not trigger regeneration.
    /// </summary>
    private static bool RequiresProfileRegeneration(HardwareChangeResult change)
        => change.ChangedComponents.Contains("CPU", StringComparer.Ordinal)
            || change.ChangedComponents.Contains("Motherboard", StringComparer.Ordinal)
            || change.RemovedComponents.Any(component => component.StartsWith("GPU:", StringComparison.Ordinal));

    /// <summary>
    /// All four parts must be present. A Valid state missing its snapshot still counts as
    /// incomplete and forces a full scan.
    /// </summary>
    private static bool IsCompleteValidBaseline(HardwareCheckupPersistedState state)
        => state.State == HardwareCheckupState.Valid
            && state.Fingerprint is not null
            && state.Identity is not null
            && state.CapabilitySnapshot is not null;

    /// <summary>
    /// Every SentinelProfileType value needs at least one profile that is not Invalidated and was
    /// created for this exact fingerprint. A type covered only by an Invalidated profile, or by one
    /// made for other hardware, makes the set incomplete.
    /// </summary>
    private static bool HasCompleteActiveProfileSet(SentinelProfileLoadResult loaded, string hardwareFingerprint)
    {
        if (loaded.Status != SentinelProfileStoreStatus.Valid) return false;
        SentinelPerformanceProfile[] active = [.. loaded.Profiles.Where(profile =>
            profile.Status != SentinelProfileStatus.Invalidated
            && string.Equals(profile.CreatedForHardwareFingerprint, hardwareFingerprint, StringComparison.Ordinal))];
        return Enum.GetValues<SentinelProfileType>().All(type => active.Any(profile => profile.Type == type));
    }

    /// <summary>
    /// Records the message as an error and a Fatal issue, and completes progress as Failed at the
    /// last reported percent. It rereads the persisted state so the result shows what is actually
    /// stored after the failure.
    /// </summary>
    private FirstRunResult Fatal(
        string source,
        string message,
        bool requiresFirstRunUi,
        bool requiresFullScan,
        HardwareCapabilityScanResult? scan,
        HardwareChangeResult? change,
        MonotonicProgress reporter,
        List<string> warnings,
        List<string> errors,
        List<FirstRunIssue> issues,
        IReadOnlyList<SentinelPerformanceProfile>? profiles = null)
    {
        errors.Add(message);
        issues.Add(new FirstRunIssue(FirstRunIssueSeverity.Fatal, source, message));
        reporter.Complete(FirstRunState.Failed, "Le check-up Sentinel a échoué.");
        return CreateResult(FirstRunState.Failed, requiresFirstRunUi, requiresFullScan, scan, _identityService.LoadState().State.State,
            change, profiles ?? Array.Empty<SentinelPerformanceProfile>(), warnings, errors, issues);
    }

    /// <summary>
    /// Used when the gate wait is cancelled, before any messages have been collected, so all lists
    /// are empty.
    /// </summary>
    private FirstRunResult CancelledResult(HardwareCheckupState state, bool requiresFullScan)
        => CreateResult(FirstRunState.Cancelled, false, requiresFullScan, null, state, null,
            Array.Empty<SentinelPerformanceProfile>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<FirstRunIssue>());

    /// <summary>
    /// Copies the lists into arrays so later additions to the working lists do not alter a returned
    /// result.
    /// </summary>
    private FirstRunResult CreateResult(
        FirstRunState status,
        bool requiresFirstRunUi,
        bool requiresFullScan,
        HardwareCapabilityScanResult? scan,
        HardwareCheckupState identityState,
        HardwareChangeResult? change,
        IReadOnlyList<SentinelPerformanceProfile> profiles,
        IReadOnlyList<string> warnings,
        IReadOnlyList<string> errors,
        IReadOnlyList<FirstRunIssue> issues)
        => new(status, requiresFirstRunUi, requiresFullScan, scan, identityState, change, profiles,
            warnings.ToArray(), errors.ToArray(), issues.ToArray(), _utcNow().ToUniversalTime());

    /// <summary>
    /// Quick-check errors are recorded with Partial severity, not Fatal.
    /// </summary>
    private static void AddQuickMessages(QuickHardwareIdentityCheckResult quick, ICollection<string> warnings, ICollection<string> errors, ICollection<FirstRunIssue> issues)
    {
        foreach (string warning in quick.Warnings) AddWarning("QuickHardwareCheck", warning, warnings, issues);
        foreach (string error in quick.Errors) AddPartial("QuickHardwareCheck", error, errors, issues);
    }

    /// <summary>
    /// Scanner errors are also Partial. A fatal scan outcome is decided separately from the scan
    /// status and the CPU.
    /// </summary>
    private static void AddScanMessages(HardwareCapabilityScanResult scan, ICollection<string> warnings, ICollection<string> errors, ICollection<FirstRunIssue> issues)
    {
        foreach (string warning in scan.Warnings) AddWarning("HardwareCapabilityScanner", warning, warnings, issues);
        foreach (string error in scan.Errors) AddPartial("HardwareCapabilityScanner", error, errors, issues);
    }

    /// <summary>
    /// Each warning goes both to the flat list and to the issue list under its source.
    /// </summary>
    private static void AddWarning(string source, string message, ICollection<string> warnings, ICollection<FirstRunIssue> issues)
    {
        warnings.Add(message);
        issues.Add(new FirstRunIssue(FirstRunIssueSeverity.Warning, source, message));
    }

    private static void AddPartial(string source, string message, ICollection<string> errors, ICollection<FirstRunIssue> issues)
    {
        errors.Add(message);
        issues.Add(new FirstRunIssue(FirstRunIssueSeverity.Partial, source, message));
    }

    /// <summary>
    /// Can be called more than once. The identity and profile services are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (_ownsScanner) _scanner.Dispose();
        _runGate.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Maps scanner progress into the 5–75 band. For example, 50 gives 5 + 50 × 70 / 100 = 40, 33
    /// gives 5 + 23 = 28 by integer division, and 150 is clamped to 100, giving 75.
    /// </summary>
    private sealed class HardwareProgressRelay(MonotonicProgress target) : IProgress<HardwareCheckupProgress>
    {
        public void Report(HardwareCheckupProgress value)
        {
            int mapped = 5 + Math.Clamp(value.Percent, 0, 100) * 70 / 100;
            target.Report(FirstRunState.FullHardwareScan, mapped, FirstRunMessages.ForHardwareStage(value.Stage));
        }
    }

    /// <summary>
    /// Keeps reported percentages from decreasing and serializes reports with a lock. For example,
    /// a report of 5 after 84 is still sent as 84.
    /// </summary>
    private sealed class MonotonicProgress(IProgress<FirstRunProgress>? progress)
    {
        private readonly object _sync = new();
        private int _lastPercent;

        public void Report(FirstRunState stage, int percent, string message)
        {
            lock (_sync)
            {
                // Percent is clamped to 0–100 before taking the maximum, so out-of-range inputs
                // cannot push the value outside that range.
                _lastPercent = Math.Max(_lastPercent, Math.Clamp(percent, 0, 100));
                progress?.Report(new FirstRunProgress(stage, _lastPercent, message, false));
            }
        }

        public void Complete(FirstRunState stage, string message)
        {
            lock (_sync)
            {
                // Only successful completions jump to 100. Failed and Cancelled keep the last
                // percent reached.
                if (stage is FirstRunState.Completed or FirstRunState.CompletedWithWarnings) _lastPercent = 100;
                progress?.Report(new FirstRunProgress(stage, _lastPercent, message, true));
            }
        }
    }
}
