using System.Net;
using Sentinel.Core.Licensing;

namespace Sentinel.Tests.Licensing;

/// <summary>
/// No licence key or valid envelope exists here: only the free answer and the refusals are tested.
/// </summary>
public sealed class LicenseGateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-license-").FullName;
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly string DeviceId = SentinelDeviceIdentityService.Create("AB12").DeviceId;

    /// <summary>An envelope under the production key id whose signature that key never made.</summary>
    private static readonly SentinelSignedLicenseEnvelope Forged =
        new(SentinelProductionLicenseKeys.KeyId, Convert.ToBase64String("{}"u8), Convert.ToBase64String(new byte[64]));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void The_service_gate_answers_free_and_refuses_a_forged_envelope_applied_or_cached()
    {
        string cache = Path.Combine(_dir, "license.json");
        var gate = new SentinelServiceLicenseGate(cache, () => DeviceId);
        Assert.True(gate.GetCurrent().IsFree);
        Assert.False(gate.CanUse(SentinelFeature.GameBoostCpu, Now));
        Assert.Equal("no_signed_license_cache", gate.LoadCached(Now).Error);

        SentinelServiceLicenseGateResult applied = gate.ApplyEnvelope(Forged, Now);
        Assert.Equal((false, "license_signature_invalid"), (applied.Success, applied.Error));
        Assert.False(File.Exists(cache));
        Assert.Equal("license_device_unavailable", new SentinelServiceLicenseGate(cache, () => " ").ApplyEnvelope(Forged, Now).Error);

        new SentinelLicenseCacheStore(cache).Save(Forged);
        var restarted = new SentinelServiceLicenseGate(cache, () => DeviceId);
        Assert.Equal("license_signature_invalid", restarted.LoadCached(Now).Error);
        Assert.False(restarted.CanUse(SentinelFeature.FanProfiles, Now));
    }

    [Fact]
    public void The_client_falls_back_to_free_on_an_unknown_key_a_missing_cache_and_deactivation()
    {
        var service = new SentinelLicenseService();
        var cache = new SentinelLicenseCacheStore(Path.Combine(_dir, "client", "license.json"));
        var client = new SentinelLicenseClient(service,
            new SentinelLicenseEnvelopeVerifier(SentinelProductionLicenseKeys.KeyId, SentinelProductionLicenseKeys.PublicKeyPem), cache, DeviceId);

        SentinelLicenseClientResult applied = client.ApplyServerEnvelope(Forged with { KeyId = "other" }, Now);
        Assert.Equal((false, false, "license_key_unknown"), (applied.Success, applied.FromCache, applied.Error));
        Assert.Null(cache.Load());
        SentinelLicenseClientResult cached = client.LoadCached(Now);
        Assert.Equal((false, true, "No signed license cache."), (cached.Success, cached.FromCache, cached.Error));
        client.DeactivateLocal();
        Assert.False(service.HasProAccess(Now));
    }

    [Fact]
    public async Task The_api_client_wants_https_off_loopback_and_raises_the_verify_route_refusal()
    {
        Assert.Throws<ArgumentException>(() => new SentinelLicenseApiClient(new HttpClient(), new Uri("http://licence.example")));

        using var http = new HttpClient(new RefusingVerifyRoute());
        var client = new SentinelLicenseApiClient(http, new Uri("http://127.0.0.1:9/"));
        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.VerifyAsync("token", SentinelDeviceIdentityService.Create("AB12", "pc"), "1.0", default));
        Assert.Equal(HttpStatusCode.Forbidden, refusal.StatusCode);
    }

    /// <summary>The licence server's verify route as the stand-in answers it: always refused.</summary>
    private sealed class RefusingVerifyRoute : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.Equal(("/api/v1/sentinel/license/verify", "Bearer"), (request.RequestUri!.AbsolutePath, request.Headers.Authorization!.Scheme));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }
}
