using System.Security.Cryptography;
using System.Text.Json;

namespace Sentinel.Core.Licensing;

/// <summary>
/// Checks a server envelope against one public key: key id, signature, device binding, then dates.
/// Only a signed envelope for this device yields a Pro snapshot.
/// </summary>
public sealed class SentinelLicenseEnvelopeVerifier
{
    private readonly string _keyId;
    private readonly ECDsa _publicKey;

    public SentinelLicenseEnvelopeVerifier(string keyId, string publicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        _keyId = keyId;
        _publicKey = ECDsa.Create();
        _publicKey.ImportFromPem(publicKeyPem);
    }

    public SentinelLicenseVerificationResult Verify(SentinelSignedLicenseEnvelope envelope, string deviceId, DateTimeOffset nowUtc)
    {
        if (envelope is null)
            return Reject("license_envelope_missing");
        if (!string.Equals(envelope.KeyId, _keyId, StringComparison.Ordinal))
            return Reject("license_key_unknown");

        Claims? claims;
        try
        {
            var payload = Convert.FromBase64String(envelope.Payload);
            if (!_publicKey.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
                return Reject("license_signature_invalid");
            claims = JsonSerializer.Deserialize<Claims>(payload);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentNullException)
        {
            return Reject("license_envelope_malformed");
        }

        if (claims is null || string.IsNullOrWhiteSpace(claims.AccountId) || !claims.Tier.IsSupported())
            return Reject("license_envelope_malformed");
        if (!string.Equals(claims.DeviceId?.Trim(), deviceId?.Trim(), StringComparison.OrdinalIgnoreCase))
            return Reject("license_device_mismatch");
        if (!claims.Tier.IsProTier())
            return new(true, null, SentinelLicenseSnapshot.Free());

        // Past its end date a subscription still counts during the offline grace the server granted.
        var snapshot = claims.ValidUntilUtc > nowUtc
            ? SentinelLicenseSnapshot.VerifiedPro(claims.Tier, claims.AccountId, claims.CurrentDeviceActivated, claims.ValidUntilUtc, claims.VerifiedAtUtc)
            : claims.OfflineGraceUntilUtc is { } grace && grace > nowUtc && grace > claims.ValidUntilUtc
                ? SentinelLicenseSnapshot.VerifiedOfflineGrace(claims.Tier, claims.AccountId, claims.CurrentDeviceActivated,
                    claims.ValidUntilUtc, claims.VerifiedAtUtc, grace)
                : SentinelLicenseSnapshot.ExpiredPro(claims.Tier, claims.AccountId, claims.CurrentDeviceActivated, claims.ValidUntilUtc, claims.VerifiedAtUtc);
        return new(true, null, snapshot);
    }

    private static SentinelLicenseVerificationResult Reject(string error) => new(false, error, SentinelLicenseSnapshot.Free());

    private sealed record Claims(
        string? DeviceId,
        string AccountId,
        SentinelLicenseTier Tier,
        bool CurrentDeviceActivated,
        DateTimeOffset ValidUntilUtc,
        DateTimeOffset VerifiedAtUtc,
        DateTimeOffset? OfflineGraceUntilUtc);
}
