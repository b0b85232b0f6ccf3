namespace Sentinel.Core.Licensing;

/// <summary>
/// Features gated by plan; SentinelFeatureAccessPolicy says which need Pro.
/// </summary>
public enum SentinelFeature
{
    GameBoostCpu,
    GameBoostGpu,
    FanControl,
    FanProfiles,
    StreamDeckIntegration
}

public enum SentinelPlan
{
    Free,
    Pro
}

/// <summary>
/// Pro tiers are named for the number of devices they may activate.
/// </summary>
public enum SentinelLicenseTier
{
    Free,
    Pro2,
    Pro4,
    Pro6,
    Pro8
}

/// <summary>
/// FromCache marks results read from the local cache rather than received from the server.
/// </summary>
public sealed record SentinelLicenseClientResult(
    bool Success,
    bool FromCache,
    string? Error,
    SentinelLicenseSnapshot Snapshot);

/// <summary>
/// The licence server's signed answer: Payload is the base64 of the UTF-8 JSON licence claims,
/// Signature the base64 ECDSA P-256 / SHA-256 signature (r||s) of those bytes by the key KeyId.
/// </summary>
public sealed record SentinelSignedLicenseEnvelope(
    string KeyId,
    string Payload,
    string Signature);

/// <summary>
/// CanApply is false with an error code when the envelope must not be used; Snapshot is then Free.
/// </summary>
public sealed record SentinelLicenseVerificationResult(
    bool CanApply,
    string? Error,
    SentinelLicenseSnapshot Snapshot);
