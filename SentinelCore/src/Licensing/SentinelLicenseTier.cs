/*
 * Models the license state that gates Pro features. Tier extensions turn a tier into its plan and
 * its device cap. A snapshot can only be built through its four static factories, which validate
 * the tier and account and store every time in UTC. A snapshot's HasProAccess decides access from
 * its tier, device activation, status, source and the relevant end time compared with the caller's
 * clock. SentinelLicenseService holds one current snapshot under a lock, starting as Free, and
 * replaces it whole on each update.
 */
namespace Sentinel.Core.Licensing;

public static class SentinelLicenseTierExtensions
{
    /// <summary>
    /// Any tier other than Free maps to Pro, including a value that IsSupported rejects, so plan
    /// alone does not prove the tier is valid.
    /// </summary>
    public static SentinelPlan GetPlan(this SentinelLicenseTier tier) =>
        tier == SentinelLicenseTier.Free ? SentinelPlan.Free : SentinelPlan.Pro;

    /// <summary>
    /// Free allows zero active devices, and an unlisted tier throws, so MaximumActiveDevices on a
    /// snapshot inherits this mapping directly.
    /// </summary>
    public static int GetMaximumActiveDevices(this SentinelLicenseTier tier) => tier switch
    {
        SentinelLicenseTier.Free => 0,
        SentinelLicenseTier.Pro2 => 2,
        SentinelLicenseTier.Pro4 => 4,
        SentinelLicenseTier.Pro6 => 6,
        SentinelLicenseTier.Pro8 => 8,
        _ => throw new ArgumentOutOfRangeException(nameof(tier))
    };

    /// <summary>
    /// Free plus the four Pro tiers; IsProTier below is the same set without Free.
    /// </summary>
    public static bool IsSupported(this SentinelLicenseTier tier) =>
        tier is SentinelLicenseTier.Free or SentinelLicenseTier.Pro2 or SentinelLicenseTier.Pro4 or
            SentinelLicenseTier.Pro6 or SentinelLicenseTier.Pro8;

    public static bool IsProTier(this SentinelLicenseTier tier) =>
        tier is SentinelLicenseTier.Pro2 or SentinelLicenseTier.Pro4 or SentinelLicenseTier.Pro6 or
            SentinelLicenseTier.Pro8;
}

public enum SentinelLicenseStatus
{
    Free = 0,
    Active = 1,
    /// <summary>
    /// OfflineGrace grants access only together with the VerifiedOfflineCache source, while Free
    /// and Expired never grant it, whatever the stored times say.
    /// </summary>
    OfflineGrace = 2,
    Expired = 3
}

public enum SentinelLicenseSource
{
    /// <summary>
    /// Only the Free factory uses LocalFallback, and ApplyVerifiedSnapshot refuses a Pro-plan
    /// snapshot carrying it.
    /// </summary>
    LocalFallback = 0,
    ServerVerified = 1,
    VerifiedOfflineCache = 2
}

/// <summary>
/// The constructor is private, so instances come only from the factories below, and every Pro
/// snapshot has passed ValidateProTier and has a non-blank, trimmed account id.
/// </summary>
public sealed record SentinelLicenseSnapshot
{
    private SentinelLicenseSnapshot(
        SentinelLicenseTier tier,
        SentinelLicenseStatus status,
        SentinelLicenseSource source,
        bool currentDeviceActivated,
        string? accountId,
        DateTimeOffset? validUntilUtc,
        DateTimeOffset? lastVerifiedAtUtc,
        DateTimeOffset? offlineGraceUntilUtc)
    {
        Tier = tier;
        Status = status;
        Source = source;
        CurrentDeviceActivated = currentDeviceActivated;
        AccountId = accountId;
        ValidUntilUtc = validUntilUtc;
        LastVerifiedAtUtc = lastVerifiedAtUtc;
        OfflineGraceUntilUtc = offlineGraceUntilUtc;
    }

    public SentinelLicenseTier Tier { get; }

    public SentinelPlan Plan => Tier.GetPlan();

    public SentinelLicenseStatus Status { get; }

    public SentinelLicenseSource Source { get; }

    public bool CurrentDeviceActivated { get; }

    public string? AccountId { get; }

    public DateTimeOffset? ValidUntilUtc { get; }

    public DateTimeOffset? LastVerifiedAtUtc { get; }

    public DateTimeOffset? OfflineGraceUntilUtc { get; }

    public int MaximumActiveDevices => Tier.GetMaximumActiveDevices();

    public bool IsFree => Tier == SentinelLicenseTier.Free;

    public static SentinelLicenseSnapshot Free() => new(
        SentinelLicenseTier.Free,
        SentinelLicenseStatus.Free,
        SentinelLicenseSource.LocalFallback,
        currentDeviceActivated: false,
        accountId: null,
        validUntilUtc: null,
        lastVerifiedAtUtc: null,
        offlineGraceUntilUtc: null);

    /// <summary>
    /// Produces an Active, server-verified snapshot with no grace end; access still hinges on
    /// currentDeviceActivated and on validUntilUtc being later than the time passed to
    /// HasProAccess.
    /// </summary>
    public static SentinelLicenseSnapshot VerifiedPro(
        SentinelLicenseTier tier,
        string accountId,
        bool currentDeviceActivated,
        DateTimeOffset validUntilUtc,
        DateTimeOffset verifiedAtUtc)
    {
        ValidateProTier(tier);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return new SentinelLicenseSnapshot(
            tier,
            SentinelLicenseStatus.Active,
            SentinelLicenseSource.ServerVerified,
            currentDeviceActivated,
            accountId.Trim(),
            validUntilUtc.ToUniversalTime(),
            verifiedAtUtc.ToUniversalTime(),
            offlineGraceUntilUtc: null);
    }

    public static SentinelLicenseSnapshot VerifiedOfflineGrace(
        SentinelLicenseTier tier,
        string accountId,
        bool currentDeviceActivated,
        DateTimeOffset subscriptionValidUntilUtc,
        DateTimeOffset lastVerifiedAtUtc,
        DateTimeOffset graceUntilUtc)
    {
        ValidateProTier(tier);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var validUntil = subscriptionValidUntilUtc.ToUniversalTime();
        var verifiedAt = lastVerifiedAtUtc.ToUniversalTime();
        var graceUntil = graceUntilUtc.ToUniversalTime();
        // Grace must end strictly after the subscription: validity ending at T with grace until T
        // plus seven days is accepted, while grace ending exactly at T throws.
        if (graceUntil <= validUntil)
            throw new ArgumentOutOfRangeException(nameof(graceUntilUtc), "Offline grace must end after subscription validity.");
        return new SentinelLicenseSnapshot(
            tier,
            SentinelLicenseStatus.OfflineGrace,
            SentinelLicenseSource.VerifiedOfflineCache,
            currentDeviceActivated,
            accountId.Trim(),
            validUntil,
            verifiedAt,
            graceUntil);
    }

    /// <summary>
    /// Keeps the account, tier and times for display, but HasProAccess returns false for the
    /// Expired status regardless of those times.
    /// </summary>
    public static SentinelLicenseSnapshot ExpiredPro(
        SentinelLicenseTier tier,
        string accountId,
        bool currentDeviceActivated,
        DateTimeOffset validUntilUtc,
        DateTimeOffset lastVerifiedAtUtc)
    {
        ValidateProTier(tier);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return new SentinelLicenseSnapshot(
            tier,
            SentinelLicenseStatus.Expired,
            SentinelLicenseSource.ServerVerified,
            currentDeviceActivated,
            accountId.Trim(),
            validUntilUtc.ToUniversalTime(),
            lastVerifiedAtUtc.ToUniversalTime(),
            offlineGraceUntilUtc: null);
    }

    /// <summary>
    /// Pro access is deliberately tied to the current physical device. A paid
    /// account cannot unlock a laptop/workstation that was not registered.
    /// </summary>
    public bool HasProAccess(DateTimeOffset nowUtc)
    {
        var now = nowUtc.ToUniversalTime();
        // Device activation is required for every Pro status, so a paid account on an unregistered
        // machine gets no access.
        if (!Tier.IsProTier() || !CurrentDeviceActivated) return false;

        // Each status is checked against its own end time. Example: ValidUntilUtc at T, grace
        // until T plus seven days and now at T plus three days grants access during OfflineGrace,
        // though the same times under Active would not.
        return Status switch
        {
            SentinelLicenseStatus.Active => Source == SentinelLicenseSource.ServerVerified &&
                ValidUntilUtc.HasValue && ValidUntilUtc.Value > now,
            SentinelLicenseStatus.OfflineGrace => Source == SentinelLicenseSource.VerifiedOfflineCache &&
                OfflineGraceUntilUtc.HasValue && OfflineGraceUntilUtc.Value > now,
            _ => false
        };
    }

    private static void ValidateProTier(SentinelLicenseTier tier)
    {
        // IsProTier already excludes unlisted values, so any tier outside Pro2 to Pro8 throws
        // here.
        if (!tier.IsSupported() || !tier.IsProTier())
            throw new ArgumentOutOfRangeException(nameof(tier), "A Pro license must be Pro2, Pro4, Pro6 or Pro8.");
    }
}

/// <summary>
/// Every read and write of _current goes through _sync; snapshots have only get-only properties, so
/// a snapshot returned by GetCurrent stays consistent after it is replaced.
/// </summary>
public sealed class SentinelLicenseService
{
    private readonly object _sync = new();
    private SentinelLicenseSnapshot _current = SentinelLicenseSnapshot.Free();

    public SentinelLicenseSnapshot GetCurrent()
    {
        lock (_sync) return _current;
    }

    public bool HasProAccess(DateTimeOffset nowUtc)
    {
        lock (_sync) return _current.HasProAccess(nowUtc);
    }

    public void ApplyVerifiedSnapshot(SentinelLicenseSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Free-plan snapshots are accepted from any source, but a Pro-plan snapshot must carry one
        // of the two verified sources or it is rejected before the lock is taken.
        if (snapshot.Plan == SentinelPlan.Pro)
        {
            var verifiedProSource = snapshot.Source == SentinelLicenseSource.ServerVerified ||
                snapshot.Source == SentinelLicenseSource.VerifiedOfflineCache;
            if (!verifiedProSource)
                throw new InvalidOperationException("A Pro license must come from a verified source.");
        }

        lock (_sync) _current = snapshot;
    }

    public void UseFreeFallback()
    {
        // Replaces the whole snapshot, so account, tier and times from any earlier Pro state are
        // dropped together.
        lock (_sync) _current = SentinelLicenseSnapshot.Free();
    }
}
