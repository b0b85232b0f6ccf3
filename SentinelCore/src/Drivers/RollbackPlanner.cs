namespace Sentinel.Core.Drivers;

/// <summary>One capability an operator could trigger, with the exact values the matching primitive needs.</summary>
/// <remarks>
/// "Offered" means possibly runnable, never "rollback is available".
/// </remarks>
public sealed record RollbackOption(
    RollbackMethod Method,
    string? PublishedName,
    string? Version,
    string? RestorePointName);

/// <summary>
/// What can still be done about one driver change.
/// <see cref="Options"/> empty with a reason is the expected, common state — never an exception.
/// </summary>
public sealed record RollbackPlan(
    IReadOnlyList<RollbackOption> Options,
    string? NotPossibleReason);

/// <summary>
/// Plans which rollback primitives can still act on one history entry. Pure: it reads only the
/// snapshots it is given — the caller gathers both snapshots and may execute the plan.
/// </summary>
/// <remarks>
/// A plan only names a candidate, never a guarantee: any option can still fail when it is applied.
/// </remarks>
public static class DriverRollbackPlanner
{
    /// <summary>
    /// These codes are returned as NotPossibleReason values and compared by callers, so their text
    /// must stay stable.
    /// </summary>
    public const string NotRollbackable = "not-rollbackable";
    public const string AlreadyRolledBack = "already-rolled-back";
    public const string NothingAvailable = "nothing-available";

    /// <summary>Plans one entry against one current-driver and package snapshot.</summary>
    /// <param name="entry">The history row being inspected.</param>
    /// <param name="currentDrivers">The snapshot of the drivers currently installed.</param>
    /// <param name="packages">The snapshot of the packages in Driver Store.</param>
    public static RollbackPlan Plan(
        DriverHistoryEntry entry,
        IReadOnlyList<DriverEntry> currentDrivers,
        IReadOnlyList<DriverPackage> packages)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(currentDrivers);
        ArgumentNullException.ThrowIfNull(packages);

        // Checked before the kind and outcome tests, so a rolled-back row always reports
        // AlreadyRolledBack rather than NotRollbackable.
        if (entry.RolledBackById is not null)
        {
            return new RollbackPlan(Array.Empty<RollbackOption>(), AlreadyRolledBack);
        }
        // A rollback entry is the rollback's own receipt — the operator rolls back the original
        // row, never the receipt.
        if (entry.Kind == DriverOperationKind.Rollback
            || entry.Outcome is not (DriverOperationOutcome.Succeeded or DriverOperationOutcome.SucceededRebootRequired)
            || string.IsNullOrWhiteSpace(entry.FromVersion))
        {
            return new RollbackPlan(Array.Empty<RollbackOption>(), NotRollbackable);
        }

        var options = new List<RollbackOption>();
        // Device and vendor are matched case-insensitively; only the first match is used, so two
        // devices with the same name and vendor resolve to whichever the snapshot lists first.
        var current = currentDrivers.FirstOrDefault(driver =>
            driver.Name.Equals(entry.DeviceName, StringComparison.OrdinalIgnoreCase)
            && driver.Vendor.Equals(entry.Vendor, StringComparison.OrdinalIgnoreCase));
        // When the driver has moved on, or the entry has no target version, removal and vendor
        // reinstall are withheld; only the restore point can still be offered.
        var stillAtIntendedVersion = current is not null
            && !string.IsNullOrWhiteSpace(entry.ToVersion)
            && string.Equals(current.Version, entry.ToVersion, StringComparison.OrdinalIgnoreCase);

        // 1. Remove the newly added package, reviving the previous one. Only sound while the
        //    change is still in effect and the previous package still exists in Driver Store.
        if (stillAtIntendedVersion && !string.IsNullOrWhiteSpace(current!.InfName))
        {
            var installedPackage = packages.FirstOrDefault(package =>
                package.PublishedName.Equals(current.InfName, StringComparison.OrdinalIgnoreCase));
            // The previous package must be a different published name with the same original INF
            // name and exactly the FromVersion; a stale or unrelated package with that version
            // does not qualify.
            var previousPackageExists = installedPackage is not null
                && packages.Any(package => !package.PublishedName.Equals(
                        installedPackage.PublishedName, StringComparison.OrdinalIgnoreCase)
                    && package.OriginalName.Equals(installedPackage.OriginalName, StringComparison.OrdinalIgnoreCase)
                    && package.Version.Equals(entry.FromVersion, StringComparison.OrdinalIgnoreCase));
            if (installedPackage is not null && previousPackageExists)
            {
                options.Add(new RollbackOption(
                    RollbackMethod.RemoveInstalledPackage, installedPackage.PublishedName, entry.FromVersion, null));
            }
        }

        // 2. Reinstall the previous NVIDIA release, when its Windows version maps to a public one.
        if (stillAtIntendedVersion
            && entry.Kind == DriverOperationKind.Nvidia
            && NvidiaVersion.TryFromWindowsVersion(entry.FromVersion, out var publicVersion))
        {
            options.Add(new RollbackOption(RollbackMethod.ReinstallPreviousFromVendor, null, publicVersion, null));
        }

        // 3. The restore point created before the change.
        if (entry.RestorePoint == RestorePointStatus.Created && !string.IsNullOrWhiteSpace(entry.RestorePointName))
        {
            options.Add(new RollbackOption(RollbackMethod.SystemRestore, null, null, entry.RestorePointName));
        }

        // An empty list always carries NothingAvailable, and a non-empty one never carries a
        // reason.
        return options.Count == 0
            ? new RollbackPlan(Array.Empty<RollbackOption>(), NothingAvailable)
            : new RollbackPlan(options, null);
    }
}
