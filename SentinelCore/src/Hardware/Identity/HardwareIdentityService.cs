/*
 * Persists hardware scans and later checks whether the machine still matches the stored one.
 * CreatePersistedScan derives an identity and fingerprint from a scan snapshot and hands the state
 * to HardwareIdentityStore. A scan is either saved directly as Valid or ScanFailed, or staged as
 * ScanInterrupted and promoted to Valid by CommitPendingScan. QuickHardwareIdentityCheckAsync
 * reads four inventory sources, compares a quick identity with the stored one, and records
 * HardwareChanged or CapabilityChanged when they differ.
 */
using Sentinel.Core.Hardware.Checkup;

namespace Sentinel.Core.Hardware.Identity;

public sealed class HardwareIdentityService
{
    public const string ScannerVersion = "1.0";
    private readonly HardwareIdentityStore _store;
    private readonly IWindowsHardwareInventorySource _inventory;

    public HardwareIdentityService(HardwareIdentityStore? store = null,
        IWindowsHardwareInventorySource? inventory = null)
    {
        _store = store ?? new HardwareIdentityStore();
        _inventory = inventory ?? new WindowsHardwareInventorySource();
    }

    public HardwareIdentityLoadResult LoadState() => _store.Load();

    public HardwareIdentitySaveResult SaveCompletedScan(HardwareCapabilityScanResult scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // Only a Complete scan becomes Valid; a scan with any other status is still saved, but as
        // ScanFailed.
        var state = scan.Status == HardwareCapabilityStatus.Complete
            ? HardwareCheckupState.Valid
            : HardwareCheckupState.ScanFailed;
        return _store.Save(CreatePersistedScan(scan, state));
    }

    public HardwareIdentitySaveResult SavePendingScan(HardwareCapabilityScanResult scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // A Failed scan is refused without touching the file; any other status is staged as
        // ScanInterrupted until CommitPendingScan promotes it.
        if (scan.Status == HardwareCapabilityStatus.Failed)
            return new HardwareIdentitySaveResult(false,
                "Un scan matériel en échec ne peut pas être préparé.");
        return _store.Save(CreatePersistedScan(
            scan, HardwareCheckupState.ScanInterrupted));
    }

    public HardwareIdentitySaveResult CommitPendingScan()
    {
        var loaded = _store.Load();
        var state = loaded.State;
        // Commit needs a staged state with fingerprint, identity, snapshot and completion time all
        // present, so an interruption marked over a never-scanned state cannot become Valid.
        if (state.State != HardwareCheckupState.ScanInterrupted ||
            state.Fingerprint is null ||
            state.Identity is null ||
            state.CapabilitySnapshot is null ||
            state.ScanCompletedAtUtc is null)
        {
            return new HardwareIdentitySaveResult(false,
                loaded.Warning ?? "Aucun scan matériel préparé et complet ne peut être validé.");
        }
        // The with-copy keeps the staged fingerprint, identity, snapshot and stamp, replacing only
        // the state and scanner version.
        return _store.Save(state with
        {
            State = HardwareCheckupState.Valid,
            ScannerVersion = ScannerVersion
        });
    }

    private static HardwareCheckupPersistedState CreatePersistedScan(
        HardwareCapabilityScanResult scan, HardwareCheckupState state)
    {
        var identity = HardwareFingerprintBuilder.CreateIdentity(scan.Snapshot);
        var fingerprint = HardwareFingerprintBuilder.Compute(identity);
        return new HardwareCheckupPersistedState(
            HardwareIdentityStore.CurrentSchemaVersion,
            ScannerVersion, state, fingerprint, identity, scan.Snapshot,
            scan.CompletedAtUtc, fingerprint.CapabilitySha256,
            new HardwareProfileCompatibilityStamp(
                fingerprint.CriticalSha256, fingerprint.CapabilitySha256));
    }

    public HardwareIdentitySaveResult MarkScanInterrupted()
    {
        // Whatever was loaded, including a NeverScanned or Invalid default, is rewritten as
        // ScanInterrupted with its other fields kept.
        var state = _store.Load().State;
        return _store.Save(state with
        {
            State = HardwareCheckupState.ScanInterrupted,
            ScannerVersion = ScannerVersion
        });
    }

    public async Task<QuickHardwareIdentityCheckResult> QuickHardwareIdentityCheckAsync(
        CancellationToken cancellationToken)
    {
        var loaded = _store.Load();
        // Without a Valid state carrying both identity and fingerprint there is nothing to compare
        // against, so a full scan is requested and nothing is saved.
        if (loaded.State.State != HardwareCheckupState.Valid ||
            loaded.State.Identity is null ||
            loaded.State.Fingerprint is null)
        {
            return new QuickHardwareIdentityCheckResult(
                QuickHardwareIdentityStatus.ScanRequired,
                loaded.State.State,
                null,
                loaded.Warning is null ? [] : [loaded.Warning],
                []);
        }
        var warnings = new List<string>();
        var errors = new List<string>();
        var cpu = await ReadSafely("CPU", _inventory.ReadCpuAsync, cancellationToken).ConfigureAwait(false);
        var gpus = await ReadSafely("GPU", _inventory.ReadGpusAsync, cancellationToken).ConfigureAwait(false);
        var memory = await ReadSafely("Memory", _inventory.ReadMemoryAsync, cancellationToken).ConfigureAwait(false);
        var motherboard = await ReadSafely("Motherboard", _inventory.ReadMotherboardAsync, cancellationToken).ConfigureAwait(false);
        AddMessages("CPU", cpu, warnings, errors);
        AddMessages("GPU", gpus, warnings, errors);
        AddMessages("Memory", memory, warnings, errors);
        AddMessages("Motherboard", motherboard, warnings, errors);
        // Any missing value or any message at all makes the result Partial, so even a single
        // warning skips comparison and saving.
        if (cpu.Value is null || gpus.Value is null || memory.Value is null ||
            motherboard.Value is null || warnings.Count > 0 || errors.Count > 0)
        {
            return new QuickHardwareIdentityCheckResult(
                QuickHardwareIdentityStatus.Partial, loaded.State.State,
                null, warnings, errors);
        }

        var quickIdentity = HardwareFingerprintBuilder.CreateQuickIdentity(
            cpu.Value, gpus.Value, memory.Value, motherboard.Value, loaded.State.Identity);
        var changes = HardwareIdentityComparer.Compare(loaded.State.Identity, quickIdentity);
        if (!changes.HasChanged)
            return new QuickHardwareIdentityCheckResult(
                QuickHardwareIdentityStatus.Identical, HardwareCheckupState.Valid,
                changes, [], []);

        // A HardwareIdentity change wins: it gives HardwareChanged even when capability kinds are
        // also listed; otherwise the state is CapabilityChanged.
        var state = changes.ChangeKinds.Contains(HardwareIdentityChangeKind.HardwareIdentity)
            ? HardwareCheckupState.HardwareChanged
            : HardwareCheckupState.CapabilityChanged;
        var save = _store.Save(loaded.State with { State = state });
        // A failed save does not change the outcome; the result is still Changed, with the save
        // error added to the warnings.
        if (!save.Success && save.Error is not null)
            warnings.Add("État de changement non persisté : " + save.Error);
        return new QuickHardwareIdentityCheckResult(
            QuickHardwareIdentityStatus.Changed, state, changes, warnings, errors);
    }

    private static async Task<HardwareSourceResult<T>> ReadSafely<T>(
        string name, Func<CancellationToken, Task<HardwareSourceResult<T>>> reader,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the reader runs and rethrown only when this token is
        // cancelled; any other exception becomes one error entry prefixed with the source name.
        cancellationToken.ThrowIfCancellationRequested();
        try { return await reader(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return new HardwareSourceResult<T>(default, [], [name + ": " + ex.GetBaseException().Message]);
        }
    }

    private static void AddMessages<T>(string name, HardwareSourceResult<T> result,
        ICollection<string> warnings, ICollection<string> errors)
    {
        foreach (var message in result.Warnings) warnings.Add(name + ": " + message);
        foreach (var message in result.Errors) errors.Add(name + ": " + message);
    }
}
