namespace Sentinel.Core.Drivers;

/// <summary>What the post-reboot reading proved about one update.</summary>
public enum PostRebootVerdict { Confirmed, NotApplied, Unreadable }

/// <summary>The ways a driver change can be undone.</summary>
public enum RollbackMethod { RemoveInstalledPackage, ReinstallPreviousFromVendor, SystemRestore }

/// <summary>A typed identifier, so an update id cannot be passed where another text is expected.</summary>
public readonly record struct Identifier<T>(T Value);

/// <summary>What a driver's update state comes to, with the vendor offer to install when there is one.</summary>
public sealed record DriverUpdateEvaluation(DriverUpdateState State, string? InstalledOfficialVersion, VendorDriverOffer? VendorOffer);

/// <summary>The user's per-device exclusions from update checks, keyed on the device rather than its driver version.</summary>
public static class DriverExclusionStore
{
    /// <summary>Vendor, name and first hardware id: stable when a new version replaces the driver.</summary>
    public static string KeyOf(DriverEntry entry) =>
        string.Join('|', entry.Vendor, entry.Name, entry.HardwareIds.FirstOrDefault() ?? string.Empty);
}

/// <summary>Whether a Windows Update offer concerns an inventory entry.</summary>
public static class DriverUpdateMatcher
{
    /// <summary>The offer's hardware id is one of the device's spellings, or its model is the device's name.</summary>
    public static bool Matches(DriverEntry entry, DriverUpdateOffer offer) =>
        (!string.IsNullOrWhiteSpace(offer.HardwareId)
            && entry.HardwareIds.Any(id => HardwareIdMatch.BestRank([offer.HardwareId], HardwareIdMatch.Variants(id)) >= 0))
        || (!string.IsNullOrWhiteSpace(offer.Model) && entry.Name.Equals(offer.Model.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>Weighs a graphics driver's installed version against the vendor's offer and the Windows Update offers.</summary>
public static class DriverUpdateEvaluator
{
    /// <summary>
    /// A vendor offer later than the installed published version (or with that version unreadable)
    /// is available; one not later means up to date. Otherwise a matching Windows Update offer means
    /// an update is available and nothing else is known.
    /// </summary>
    public static DriverUpdateEvaluation Evaluate(DriverEntry entry, IReadOnlyList<DriverUpdateOffer> windowsUpdateOffers, VendorLookupResult vendor)
    {
        var installed = NvidiaVersion.TryFromWindowsVersion(entry.Version, out var published) ? published : null;
        if (vendor.Status == VendorLookupStatus.Succeeded && vendor.Offer is { } offer)
        {
            if (installed is null || NvidiaVersion.TryCompare(installed, offer.Version, out var order) && order < 0)
                return new DriverUpdateEvaluation(DriverUpdateState.UpdateAvailable, installed, offer);
            return new DriverUpdateEvaluation(DriverUpdateState.UpToDate, installed, null);
        }

        return new DriverUpdateEvaluation(
            windowsUpdateOffers.Any(candidate => DriverUpdateMatcher.Matches(entry, candidate)) ? DriverUpdateState.UpdateAvailable : DriverUpdateState.Unknown,
            installed, null);
    }
}
