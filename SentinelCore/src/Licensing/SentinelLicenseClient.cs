/*
 * Applies signed license envelopes, from the server or from the local cache, to a
 * SentinelLicenseService after verifying each against the device id given at construction. A
 * verified envelope replaces the current snapshot. A rejection or a missing cache switches the
 * service to its free fallback instead. Each result records whether a snapshot was applied,
 * whether it came from the cache, an error text and the snapshot now in effect.
 */
namespace Sentinel.Core.Licensing;

public sealed class SentinelLicenseClient
{
    private readonly SentinelLicenseService _licenseService;
    private readonly SentinelLicenseEnvelopeVerifier _verifier;
    private readonly SentinelLicenseCacheStore _cache;
    private readonly string _deviceId;

    public SentinelLicenseClient(
        SentinelLicenseService licenseService,
        SentinelLicenseEnvelopeVerifier verifier,
        SentinelLicenseCacheStore cache,
        string deviceId)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));

        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        // The id is trimmed once here, so every Verify call compares against the same normalized
        // value.
        _deviceId = deviceId.Trim();
    }

    public SentinelLicenseClientResult ApplyServerEnvelope(
        SentinelSignedLicenseEnvelope envelope,
        DateTimeOffset nowUtc)
    {
        var verified = _verifier.Verify(envelope, _deviceId, nowUtc);

        if (!verified.CanApply)
        {
            _licenseService.UseFreeFallback();
            // On rejection, the result carries the free-fallback snapshot, not the rejected
            // envelope's contents.
            return new SentinelLicenseClientResult(false, false, verified.Error, _licenseService.GetCurrent());
        }

        _licenseService.ApplyVerifiedSnapshot(verified.Snapshot);
        // Only envelopes that passed verification are cached. A later LoadCached still verifies
        // them again against the time it is given.
        _cache.Save(envelope);

        return new SentinelLicenseClientResult(true, false, null, verified.Snapshot);
    }

    public SentinelLicenseClientResult LoadCached(DateTimeOffset nowUtc)
    {
        var cached = _cache.Load();
        if (cached is null)
        {
            _licenseService.UseFreeFallback();
            return new SentinelLicenseClientResult(false, true, "No signed license cache.", _licenseService.GetCurrent());
        }

        var verified = _verifier.Verify(cached, _deviceId, nowUtc);

        if (!verified.CanApply)
        {
            _licenseService.UseFreeFallback();
            return new SentinelLicenseClientResult(false, true, verified.Error, _licenseService.GetCurrent());
        }

        _licenseService.ApplyVerifiedSnapshot(verified.Snapshot);
        return new SentinelLicenseClientResult(true, true, null, verified.Snapshot);
    }

    public void DeactivateLocal()
    {
        // The cache is deleted before falling back, so a following LoadCached finds nothing and
        // stays on the free fallback.
        _cache.Delete();
        _licenseService.UseFreeFallback();
    }
}
