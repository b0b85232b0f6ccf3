using Microsoft.Win32;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Re-reads, after the reboot, what each pending item now reports and judges
/// whether its update was applied.
///
/// <para>Driver entries are read from the live driver inventory, AMD chipset
/// packages from the installed-software list and winget packages through
/// winget itself. A reading that cannot be had leaves the line unreadable:
/// nothing is ever shown as applied without a reading that proves it.</para>
/// <para>Up to <see cref="Passes"/> passes run; a pass that leaves any line
/// unconfirmed is followed by <see cref="PassDelay"/> before the next one,
/// because a restarted driver can take a while to report its new version.</para>
/// </summary>
public sealed class PostRebootVerifier
{
    /// <summary>
    /// The number of read passes made before the report is returned.
    /// </summary>
    public const int Passes = 3;

    /// <summary>
    /// The wait between passes: time for a restarted driver to report its
    /// new version.
    /// </summary>
    public static readonly TimeSpan PassDelay = TimeSpan.FromSeconds(10);

    private readonly IDriverSource _drivers;
    private readonly IInstalledSoftwareReader _software;
    private readonly Func<string, CancellationToken, Task<string?>> _readWingetVersion;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public PostRebootVerifier(
        IDriverSource drivers,
        IInstalledSoftwareReader software,
        Func<string, CancellationToken, Task<string?>> readWingetVersion,
        Func<DateTime>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        _software = software ?? throw new ArgumentNullException(nameof(software));
        _readWingetVersion = readWingetVersion ?? throw new ArgumentNullException(nameof(readWingetVersion));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    /// <param name="items">The items awaiting confirmation after the reboot.</param>
    public async Task<PostRebootReport> VerifyAsync(
        IReadOnlyList<PendingRebootItem> items,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(items);

        // lines[i] always belongs to items[i]; the report keeps the caller's order.
        var lines = new PostRebootLine[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            // Every item starts as "not judged"; a later pass may still confirm.
            lines[i] = new PostRebootLine(items[i].Name, items[i].ExpectedVersion, null, PostRebootVerdict.Unreadable);
        }

        for (var pass = 1; pass <= Passes; pass++)
        {
            // Only Confirmed lines are closed; a NotApplied or Unreadable line is read again on
            // every later pass.
            var open = Enumerable.Range(0, items.Count)
                .Where(i => lines[i].Verdict != PostRebootVerdict.Confirmed).ToArray();
            if (open.Length == 0)
            {
                break;
            }

            // The heavy reads only when something open needs them, and never
            // turned into the report's fault when they cannot be had - the
            // verifier exists for the unreadable case, so unreadable inputs are
            // an ordinary result, not an error of its own.
            DriverInventorySnapshot? inventory = null;
            if (open.Any(i => NeedsInventory(items[i])))
            {
                // The read itself does not take the caller's token. Cancellation is checked per
                // item below. TryRead turns any failure except OutOfMemoryException into a null
                // result rather than a faulted task.
                inventory = await Task.Run(
                    () => TryRead(() => DriverInventory.Build(_drivers.Read(), _utcNow())),
                    CancellationToken.None).ConfigureAwait(false);
            }

            IReadOnlyList<InstalledSoftware>? software = null;
            if (open.Any(i => items[i].Source == CandidateSource.Amd))
            {
                software = await Task.Run(
                    () => TryRead(() => _software.Read()),
                    CancellationToken.None).ConfigureAwait(false);
            }

            foreach (var index in open)
            {
                // Cancelling mid-pass throws here, and no partial report is returned.
                cancellationToken.ThrowIfCancellationRequested();
                lines[index] = await EvaluateAsync(items[index], inventory, software, cancellationToken).ConfigureAwait(false);
            }

            // Only a confirmed line stops the wait: while any line is still
            // unconfirmed, the next pass gets time for the driver to report.
            if (pass < Passes &&
                lines.Any(line => line.Verdict != PostRebootVerdict.Confirmed))
            {
                // The wait follows passes 1 and 2 only, so the total waiting is at most 2 × 10 s =
                // 20 s. Cancelling during the wait throws.
                await _delay(PassDelay, cancellationToken).ConfigureAwait(false);
            }

            // Each pass builds a fresh inventory and software list, so a late-reporting driver is
            // seen on the next pass.
            inventory = null; // only live across the pass that opened them
            software = null;
        }

        // The report's time is taken after the last pass, not at the start.
        return new PostRebootReport(_utcNow(), lines);
    }

    /// <summary>
    /// Every source other than Amd and Winget, Nvidia included, is judged from the live driver
    /// inventory.
    /// </summary>
    private static bool NeedsInventory(PendingRebootItem item) =>
        item.Source is not (CandidateSource.Amd or CandidateSource.Winget);

    /// <summary>
    /// Bounds a best-effort post-reboot read: a failed read is "nothing read
    /// back" - never the report's fault and never a thrown task.
    /// </summary>
    private static T? TryRead<T>(Func<T> read)
        where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private async Task<PostRebootLine> EvaluateAsync(
        PendingRebootItem item,
        DriverInventorySnapshot? inventory,
        IReadOnlyList<InstalledSoftware>? software,
        CancellationToken cancellationToken)
    {
        switch (item.Source)
        {
            case CandidateSource.Amd:
            {
                // An unreadable software list and a list without the AMD chipset package both end
                // as Unreadable.
                var installed = software is null ? null : AmdChipsetSource.ReadInstalledVersion(software);
                return installed is null
                    ? new PostRebootLine(item.Name, item.ExpectedVersion, null, PostRebootVerdict.Unreadable)
                    : new PostRebootLine(
                        item.Name,
                        item.ExpectedVersion,
                        installed,
                        DottedVersion.IsCurrent(installed, item.ExpectedVersion)
                            ? PostRebootVerdict.Confirmed
                            : PostRebootVerdict.NotApplied);
            }

            case CandidateSource.Winget:
            {
                string? installed = null;
                // A blank PackageId never reaches winget and leaves the line Unreadable.
                if (!string.IsNullOrWhiteSpace(item.PackageId))
                {
                    try
                    {
                        // Cancellation still propagates. Any other failure, or a null answer,
                        // means Unreadable.
                        installed = await _readWingetVersion(item.PackageId, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        installed = null;
                    }
                }

                return installed is null
                    ? new PostRebootLine(item.Name, item.ExpectedVersion, null, PostRebootVerdict.Unreadable)
                    : new PostRebootLine(
                        item.Name,
                        item.ExpectedVersion,
                        installed,
                        DottedVersion.IsCurrentPadded(installed, item.ExpectedVersion)
                            ? PostRebootVerdict.Confirmed
                            : PostRebootVerdict.NotApplied);
            }

            default:
            {
                // The first inventory entry whose key is listed in EntryKeys is used. With no
                // inventory, or no matching entry, the line is Unreadable.
                var entry = inventory?.Entries.FirstOrDefault(candidate =>
                    item.EntryKeys.Contains(DriverExclusionStore.KeyOf(candidate)));
                return entry is null
                    ? new PostRebootLine(item.Name, item.ExpectedVersion, null, PostRebootVerdict.Unreadable)
                    : new PostRebootLine(item.Name, item.ExpectedVersion, entry.Version, Judge(item, entry.Version));
            }
        }
    }

    private static PostRebootVerdict Judge(PendingRebootItem item, string installed)
    {
        if (item.Source == CandidateSource.Nvidia)
        {
            // The Windows-format version is converted before comparing. Older than expected means
            // NotApplied, and equal or newer means Confirmed. If either step fails to parse, the
            // result is Unreadable, with no fallback to the previous-version check.
            return NvidiaVersion.TryFromWindowsVersion(installed, out var packageVersion) &&
                   NvidiaVersion.TryCompare(packageVersion!, item.ExpectedVersion, out var comparison)
                ? (comparison < 0 ? PostRebootVerdict.NotApplied : PostRebootVerdict.Confirmed)
                : PostRebootVerdict.Unreadable;
        }

        if (DottedVersion.AreComparable(installed, item.ExpectedVersion))
        {
            return DottedVersion.IsCurrent(installed, item.ExpectedVersion)
                ? PostRebootVerdict.Confirmed
                : PostRebootVerdict.NotApplied;
        }

        // No comparable pair: a version that differs from the one read before
        // the reboot means the boot applied it, the same version means it did not.
        if (string.IsNullOrWhiteSpace(item.PreviousVersion))
        {
            // Without a version read before the reboot there is no evidence either way.
            return PostRebootVerdict.Unreadable;
        }

        // The comparison ignores case, so "A1" and "a1" count as the same version, which gives
        // NotApplied.
        return installed.Equals(item.PreviousVersion, StringComparison.OrdinalIgnoreCase)
            ? PostRebootVerdict.NotApplied
            : PostRebootVerdict.Confirmed;
    }
}
