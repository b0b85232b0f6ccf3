/*
 * Outcome of checking the signature and manifest, with any error and manifest.
 */
namespace Sentinel.Core.Updating;

public sealed record SentinelUpdateManifestVerificationResult(
    bool CryptographicallyValid,
    bool ManifestValid,
    string? Error,
    SentinelUpdateManifest? Manifest);
