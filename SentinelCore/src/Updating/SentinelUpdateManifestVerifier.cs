/*
 * Checks a signed update envelope in a fixed order. The key id must match, then the base64 payload
 * and signature must decode, then an ECDSA signature over the raw payload bytes must verify
 * against the configured PEM public key. Only after that is the payload parsed as JSON and its
 * fields checked against the product, channel, version, date, installer URL, host and hash rules.
 * Verify reports every problem through a result record instead of throwing. CryptographicallyValid
 * turns true only once the signature has verified, which separates a rejected signature from a
 * signed but unacceptable manifest.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Updating;

public sealed class SentinelUpdateManifestVerifier
{
    public const int ManifestSchemaVersion = 2;
    public const string ProductId = "eldevo-sentinel";
    public const string StableChannel = "stable";

    /// <summary>
    /// A manifest published up to five minutes after nowUtc is still accepted. With now at 12:00, a
    /// publication time of 12:04 passes and 12:06 is rejected.
    /// </summary>
    private static readonly TimeSpan FutureClockTolerance = TimeSpan.FromMinutes(5);
    private static readonly Regex Sha256Regex = new(
        "^[A-Fa-f0-9]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string _expectedKeyId;
    private readonly string _publicKeyPem;
    /// <summary>
    /// Entries are stored trimmed, without a trailing root dot, and compared case-insensitively,
    /// matching how ValidateManifest normalises the installer URI host.
    /// </summary>
    private readonly HashSet<string> _allowedInstallerHosts;

    public SentinelUpdateManifestVerifier(
        string expectedKeyId,
        string publicKeyPem,
        IEnumerable<string> allowedInstallerHosts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedKeyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        ArgumentNullException.ThrowIfNull(allowedInstallerHosts);

        _expectedKeyId = expectedKeyId.Trim();
        _publicKeyPem = publicKeyPem;
        // Blank entries are dropped before normalising, so a list holding only blanks ends up
        // empty and triggers the exception below.
        _allowedInstallerHosts = new HashSet<string>(
            allowedInstallerHosts
                .Where(host => !string.IsNullOrWhiteSpace(host))
                .Select(host => host.Trim().TrimEnd('.')),
            StringComparer.OrdinalIgnoreCase);

        if (_allowedInstallerHosts.Count == 0)
        {
            throw new ArgumentException(
                "At least one installer host must be allowed.",
                nameof(allowedInstallerHosts));
        }
    }

    public SentinelUpdateManifestVerificationResult Verify(
        SentinelSignedUpdateEnvelope envelope,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // The key id is compared ordinally and case-sensitively against the trimmed configured id,
        // while the envelope value is used as given.
        if (!string.Equals(envelope.KeyId, _expectedKeyId, StringComparison.Ordinal))
            return Invalid("Unknown update signing key.");

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            signature = Convert.FromBase64String(envelope.SignatureBase64);
        }
        catch (FormatException)
        {
            return Invalid("Malformed update envelope.");
        }

        bool signatureValid;
        try
        {
            // A new ECDsa instance imports the PEM on every call. Import or verification failures
            // that throw CryptographicException become an invalid result instead of propagating.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_publicKeyPem);
            // The signature must be DER-encoded (Rfc3279DerSequence) rather than fixed-width r||s,
            // and covers exactly the decoded payload bytes hashed with SHA-256.
            signatureValid = ecdsa.VerifyData(
                payloadBytes,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return Invalid("Invalid update public key or signature.");
        }

        if (!signatureValid)
            return Invalid("Update signature rejected.", false);

        SentinelUpdateManifest? manifest;
        try
        {
            // Deserialisation runs only after the signature verified, so the JSON parser sees only
            // signed bytes. Web defaults map camelCase property names.
            manifest = JsonSerializer.Deserialize<SentinelUpdateManifest>(
                payloadBytes,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch (JsonException)
        {
            // From here on, failures pass true for cryptographicallyValid because the signature
            // has already checked out.
            return Invalid("Signed update payload is not valid JSON.", true);
        }

        if (manifest is null)
            return Invalid("Signed update payload is empty.", true);

        var manifestError = ValidateManifest(manifest, nowUtc.ToUniversalTime());
        if (manifestError is not null)
            return Invalid(manifestError, true, manifest);

        return new SentinelUpdateManifestVerificationResult(
            true,
            true,
            null,
            manifest);
    }

    /// <summary>
    /// Returns the message of the first failing rule, or null when every check passes. Because the
    /// checks run in a fixed order, only the earliest problem is reported.
    /// </summary>
    private string? ValidateManifest(
        SentinelUpdateManifest manifest,
        DateTimeOffset nowUtc)
    {
        if (manifest.SchemaVersion != ManifestSchemaVersion)
            return "Unsupported update manifest schema.";
        if (!string.Equals(manifest.Product, ProductId, StringComparison.Ordinal))
            return "Update manifest targets another product.";
        if (!string.Equals(
                manifest.Channel,
                StableChannel,
                StringComparison.OrdinalIgnoreCase))
        {
            return "Unsupported update channel.";
        }
        if (!SentinelSemanticVersion.TryParse(manifest.Version, out _))
            return "Update version is invalid.";
        if (manifest.PublishedAtUtc.ToUniversalTime() > nowUtc.Add(FutureClockTolerance))
        {
            return "Update publication date is in the future.";
        }
        // Only absolute https URIs pass; a relative path fails TryCreate and an http URL fails the
        // scheme test.
        if (!Uri.TryCreate(
                manifest.InstallerUrl,
                UriKind.Absolute,
                out var installerUri) ||
            installerUri.Scheme != Uri.UriSchemeHttps)
        {
            return "Installer URL must use HTTPS.";
        }

        // The trailing dot is trimmed so that "host." and "host" match the same allow-list entry.
        var installerHost = installerUri.Host.TrimEnd('.');
        if (!_allowedInstallerHosts.Contains(installerHost))
            return "Installer host is not allowed.";
        // A missing hash is treated as an empty string, which the regex rejects.
        if (!Sha256Regex.IsMatch(manifest.InstallerSha256 ?? string.Empty))
            return "Installer SHA-256 is invalid.";
        if (manifest.InstallerSizeBytes <= 0)
            return "Installer size must be positive.";
        if (!SentinelSemanticVersion.TryParse(manifest.AppVersion, out _))
            return "Update AppVersion is invalid.";
        if (!SentinelSemanticVersion.TryParse(manifest.ServiceVersion, out _))
            return "Update ServiceVersion is invalid.";
        // Versions must match character for character, so "1.2.3" and "1.2.3+build" differ here
        // even though both parse to the same semantic version.
        if (!string.Equals(manifest.AppVersion, manifest.Version, StringComparison.Ordinal) ||
            !string.Equals(manifest.ServiceVersion, manifest.Version, StringComparison.Ordinal))
        {
            return "Update AppVersion/ServiceVersion must match the manifest Version (App and Service are one Sentinel version).";
        }

        return null;
    }

    /// <summary>
    /// The defaults describe a failure before the signature verified: cryptographically invalid,
    /// with no manifest.
    /// </summary>
    private static SentinelUpdateManifestVerificationResult Invalid(
        string error,
        bool cryptographicallyValid = false,
        SentinelUpdateManifest? manifest = null)
    {
        return new SentinelUpdateManifestVerificationResult(
            cryptographicallyValid,
            false,
            error,
            manifest);
    }
}
