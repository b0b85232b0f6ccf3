namespace Sentinel.Core.Updating;

/// <summary>
/// What the update server returns: the manifest's JSON bytes in base64 and their ECDSA P-256 / SHA-256
/// signature (DER) in base64, under the id of the signing key.
/// </summary>
public sealed record SentinelSignedUpdateEnvelope(string KeyId, string PayloadBase64, string SignatureBase64);
