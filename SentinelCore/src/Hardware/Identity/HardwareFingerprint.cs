namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Stable hardware fingerprint split by mutation sensitivity.
/// </summary>
public sealed record HardwareFingerprint(
    string CriticalSha256,
    string CapabilitySha256,
    string InformationalSha256);
