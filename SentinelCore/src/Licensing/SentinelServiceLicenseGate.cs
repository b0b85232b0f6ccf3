/*
 * Holds the service-side license state: a license service in its default state, a verifier built
 * on an embedded public key, and a cache file at the given path. The constructor immediately loads
 * and verifies any cached envelope. Later calls apply a new envelope, reload the cache or clear
 * it, each under one lock so the cache file and the applied snapshot change together. The device
 * id is fetched from a caller-supplied function on each use. Every result reports the snapshot in
 * effect after the call.
 */
namespace Sentinel.Core.Licensing;

public sealed record SentinelServiceLicenseGateResult(
    bool Success,
    string? Error,
    SentinelLicenseSnapshot Snapshot);

public sealed class SentinelServiceLicenseGate
{
    /// <summary>
    /// PEM-encoded public key handed to the verifier, which checks envelope signatures against it.
    /// </summary>
    private const string ProductionPublicKeyBase64 =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUCtgaNsdtON85vLw6lCpmCaGvWEk\r\n" +
        "rXgCmVc73oIMVY2jU/NosUy2NWlOWkw4Zpm9N2xIEBDauSX/50Fo6iB6lQ==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Serializes changes to the cache and the license service. GetCurrent and CanUse read without
    /// taking it.
    /// </summary>
    private readonly object _sync = new();
    private readonly SentinelLicenseService _licenseService = new();
    private readonly SentinelLicenseEnvelopeVerifier _verifier;
    private readonly SentinelLicenseCacheStore _cache;
    private readonly Func<string?> _deviceIdProvider;

    public SentinelServiceLicenseGate(string cachePath, Func<string?> deviceIdProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cachePath);
        _deviceIdProvider = deviceIdProvider ?? throw new ArgumentNullException(nameof(deviceIdProvider));
        // The first argument is a key identifier passed to the verifier together with the key.
        _verifier = new SentinelLicenseEnvelopeVerifier("sentinel-prod-2026-01", ProductionPublicKeyBase64);
        _cache = new SentinelLicenseCacheStore(cachePath);
        // Loading here means the gate starts with either the cached license or the free fallback.
        // The result is discarded.
        LoadCached(DateTimeOffset.UtcNow);
    }

    public SentinelLicenseSnapshot GetCurrent() => _licenseService.GetCurrent();

    /// <summary>
    /// Feature checks are delegated to the access policy, using the current license state and the
    /// caller's time.
    /// </summary>
    public bool CanUse(SentinelFeature feature, DateTimeOffset nowUtc) =>
        SentinelFeatureAccessPolicy.CanUse(feature, _licenseService, nowUtc);

    public SentinelServiceLicenseGateResult ApplyEnvelope(SentinelSignedLicenseEnvelope envelope, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        lock (_sync)
        {
            var deviceId = ResolveDeviceId();
            // Unlike LoadCached, a missing device id or a rejected envelope here leaves the
            // previously applied snapshot in place instead of switching to the free fallback.
            if (string.IsNullOrWhiteSpace(deviceId))
                return Failure("license_device_unavailable");

            var verified = _verifier.Verify(envelope, deviceId, nowUtc);
            // verified.Error may be null on rejection, so a generic code stands in for it.
            if (!verified.CanApply)
                return Failure(verified.Error ?? "license_sync_rejected");

            _licenseService.ApplyVerifiedSnapshot(verified.Snapshot);
            // The envelope is cached only after its snapshot is applied, so a saved envelope has
            // passed verification for this device.
            _cache.Save(envelope);
            return Success(verified.Snapshot);
        }
    }

    public SentinelServiceLicenseGateResult LoadCached(DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            var cached = _cache.Load();
            if (cached is null)
            {
                _licenseService.UseFreeFallback();
                return Failure("no_signed_license_cache");
            }

            // The cache is read before the device id is resolved, so a missing cache is reported
            // even when the device id is also unavailable.
            var deviceId = ResolveDeviceId();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _licenseService.UseFreeFallback();
                return Failure("license_device_unavailable");
            }

            var verified = _verifier.Verify(cached, deviceId, nowUtc);
            if (!verified.CanApply)
            {
                _licenseService.UseFreeFallback();
                return Failure(verified.Error ?? "license_cache_rejected");
            }

            _licenseService.ApplyVerifiedSnapshot(verified.Snapshot);
            return Success(verified.Snapshot);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _cache.Delete();
            _licenseService.UseFreeFallback();
        }
    }

    /// <summary>
    /// A blank id or any exception from the provider becomes null, so callers report
    /// license_device_unavailable instead of throwing.
    /// </summary>
    private string? ResolveDeviceId()
    {
        try
        {
            var deviceId = _deviceIdProvider();
            return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
        }
        catch
        {
            return null;
        }
    }

    private SentinelServiceLicenseGateResult Success(SentinelLicenseSnapshot snapshot) =>
        new(true, null, snapshot);

    /// <summary>
    /// Failures report whatever snapshot is current after any fallback. For example, after a
    /// rejected cache this is the free-fallback snapshot.
    /// </summary>
    private SentinelServiceLicenseGateResult Failure(string error) =>
        new(false, error, _licenseService.GetCurrent());
}
