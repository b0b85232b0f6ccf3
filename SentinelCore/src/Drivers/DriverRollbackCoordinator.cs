namespace Sentinel.Core.Drivers;

/// <summary>
/// Puts a driver back by removing the version that is installed.
/// </summary>
/// <remarks>
/// Whether it worked is read back from an inventory afterwards rather than taken from the remover's
/// own report, and the new history entry records the version that was actually there.
/// </remarks>
public sealed class DriverRollbackCoordinator
{
    private readonly IDriverPackageClient _client;
    private readonly IDriverSource _drivers;
    private readonly IDriverStoreReader _store;
    private readonly Func<bool> _gameRunning;
    private readonly DriverHistoryStore _history;
    private readonly Func<DateTime> _utcNow;

    public DriverRollbackCoordinator(
        IDriverPackageClient client, IDriverSource drivers, IDriverStoreReader store,
        Func<bool> gameRunning, DriverHistoryStore history, Func<DateTime>? utcNow = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public async Task<DriverInstallResult> RemoveInstalledPackageAsync(DriverHistoryEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var started = _utcNow();
        var noRestore = new RestorePointOutcome(RestorePointStatus.NotRequested, null, null);
        // A refusal writes no history; the versions are given as what is installed and what it
        // would go back to.
        DriverInstallResult Refused(string code) => new(
            DriverInstallStatus.Refused, code, null, noRestore, entry.ToVersion, entry.FromVersion, null);

        if (_gameRunning())
        {
            return Refused("game-running");
        }

        // The plan is made against the machine as it is now, not as it was when the entry was
        // recorded.
        var inventory = DriverInventory.Build(_drivers.Read(), started);
        var plan = DriverRollbackPlanner.Plan(entry, inventory.Entries, _store.ReadPackages());
        var option = plan.Options.FirstOrDefault(candidate => candidate.Method == RollbackMethod.RemoveInstalledPackage);
        // Without a published name there is no package to remove, so the plan's own reason is used
        // when it gives one.
        if (option?.PublishedName is null)
        {
            return Refused(plan.NotPossibleReason ?? "nothing-available");
        }

        // What the store reports, not what the plan echoed back: the remover takes the package's
        // own words for its name, and those are what it will be asking about.
        var installed = _store.ReadPackages().First(package =>
            package.PublishedName.Equals(option.PublishedName, StringComparison.OrdinalIgnoreCase));

        var (removed, detail) = await _client.RemovePackageAsync(
            installed.PublishedName, installed.OriginalName, installed.Version, cancellationToken).ConfigureAwait(false);

        // Whether it worked is the source's account of the machine now; the version in the
        // recorded entry is what that account says there is, not what was hoped for.
        var inventoryAfter = DriverInventory.Build(_drivers.Read(), _utcNow());
        var currentVersion = inventoryAfter.Entries.FirstOrDefault(candidate =>
                candidate.Name.Equals(entry.DeviceName, StringComparison.OrdinalIgnoreCase) &&
                candidate.Vendor.Equals(entry.Vendor, StringComparison.OrdinalIgnoreCase))?.Version;
        // Success needs both a removal reported by the remover and the device now showing the
        // version it had before the install.
        var completed = removed && string.Equals(currentVersion, entry.FromVersion, StringComparison.OrdinalIgnoreCase);

        var restoreHistory = new DriverHistoryEntry(
            Id: Guid.NewGuid().ToString("N"), StartedUtc: started, EndedUtc: _utcNow(),
            Kind: DriverOperationKind.Rollback,
            DeviceName: entry.DeviceName, Vendor: entry.Vendor,
            FromVersion: entry.ToVersion, ToVersion: currentVersion, installed.PublishedName,
            null,
            Outcome: completed ? DriverOperationOutcome.Succeeded
                : removed ? DriverOperationOutcome.Incomplete : DriverOperationOutcome.Failed,
            detail, RestorePointStatus.NotRequested,
            RestorePointName: null, RebootRequired: false, null, null);
        _history.Add(restoreHistory);
        // Only a confirmed rollback marks the original entry, linking it to the new one.
        if (completed)
        {
            _history.MarkRolledBack(entry.Id, restoreHistory.Id);
        }

        return new DriverInstallResult(
            completed ? DriverInstallStatus.Succeeded : removed
                ? DriverInstallStatus.Incomplete : DriverInstallStatus.InstallFailed,
            detail, null, noRestore, entry.ToVersion, currentVersion, restoreHistory);
    }
}
