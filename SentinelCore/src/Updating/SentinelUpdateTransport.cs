/*
 * Fetches an update manifest and downloads the installer it names, using HTTPS only and two
 * separate host allow lists, one for the manifest and one for the installer. The constructor
 * normalizes both lists and rejects a non-HTTPS or unlisted manifest URL up front; after every
 * request the host is checked again on the request URI carried by the response.
 * FetchAndVerifyManifestAsync reads a capped body, deserializes the envelope and returns the
 * verifier's result as is. DownloadInstallerToStagingAsync accepts only a result flagged both
 * cryptographically valid and manifest valid, then reuses or downloads a file whose size and
 * SHA-256 must equal the manifest's. New downloads land in a uniquely named partial file that is
 * renamed into place only after every check passes and is deleted on any failure.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sentinel.Core.Updating;

/// <summary>
/// HTTPS manifest and installer transport with explicit allowed-host checks and
/// cryptographic manifest verification before any installer is downloaded.
/// </summary>
public sealed class SentinelUpdateTransport
{
    /// <summary>
    /// 256 KiB, that is 262,144 bytes, enforced both on the declared Content-Length and on the
    /// bytes actually read.
    /// </summary>
    private const int MaximumManifestBytes = 256 * 1024;
    private readonly HttpClient _http;
    private readonly Uri _manifestUri;
    private readonly HashSet<string> _allowedManifestHosts;
    private readonly HashSet<string> _allowedInstallerHosts;

    public SentinelUpdateTransport(
        HttpClient http,
        Uri manifestUri,
        IEnumerable<string> allowedManifestHosts,
        IEnumerable<string> allowedInstallerHosts)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(allowedManifestHosts);
        ArgumentNullException.ThrowIfNull(allowedInstallerHosts);

        // IsAbsoluteUri is tested first because reading Scheme on a relative Uri throws.
        if (!manifestUri.IsAbsoluteUri || manifestUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Manifest URL must use HTTPS.", nameof(manifestUri));
        }

        _http = http;
        _manifestUri = manifestUri;
        _allowedManifestHosts = NormalizeHosts(allowedManifestHosts, nameof(allowedManifestHosts));
        _allowedInstallerHosts = NormalizeHosts(allowedInstallerHosts, nameof(allowedInstallerHosts));

        // An unlisted manifest host fails here at construction, before any request is made.
        EnsureAllowedUri(_manifestUri, _allowedManifestHosts, "Manifest");
    }

    public async Task<SentinelUpdateManifestVerificationResult> FetchAndVerifyManifestAsync(
        SentinelUpdateManifestVerifier verifier,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(verifier);

        using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUri);
        request.Headers.Accept.ParseAdd("application/json");
        // Reading only the headers lets the status, host and length checks run before the body is
        // pulled in.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        EnsureSuccess(response, "Manifest");
        // The response's request URI is checked rather than only the configured one, so a redirect
        // to another host or to plain HTTP is rejected.
        EnsureAllowedUri(response.RequestMessage?.RequestUri ?? _manifestUri, _allowedManifestHosts, "Manifest");

        // Servers may omit Content-Length; in that case only ReadLimitedAsync enforces the cap.
        if (response.Content.Headers.ContentLength is { } contentLength&&
          contentLength > MaximumManifestBytes)
        {
            throw new SentinelUpdateTransportException("Manifest response is too large.");
        }

        var bytes = await ReadLimitedAsync(response.Content, MaximumManifestBytes, cancellationToken);

        SentinelSignedUpdateEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SentinelSignedUpdateEnvelope>(
                bytes,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch (JsonException exception)
        {
            throw new SentinelUpdateTransportException("Manifest envelope JSON is invalid.", exception);
        }

        if (envelope is null)
        {
            throw new SentinelUpdateTransportException("Manifest envelope is empty.");
        }

        // Whatever the verifier reports is returned without checking its flags;
        // DownloadInstallerToStagingAsync is where an invalid result is refused.
        return verifier.Verify(envelope, nowUtc);
    }

    public async Task<SentinelStagedUpdate> DownloadInstallerToStagingAsync(
        SentinelUpdateManifestVerificationResult verifiedManifest,
        string stagingDirectory,
        CancellationToken cancellationToken = default,
        IProgress<SentinelDownloadProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(verifiedManifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);

        if (!verifiedManifest.CryptographicallyValid ||
            !verifiedManifest.ManifestValid ||
            verifiedManifest.Manifest is null)
        {
            throw new SentinelUpdateTransportException(
                "A cryptographically verified manifest is required.");
        }

        var manifest = verifiedManifest.Manifest;
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri))
        {
            throw new SentinelUpdateTransportException("Installer URL is invalid.");
        }

        EnsureAllowedUri(installerUri, _allowedInstallerHosts, "Installer");

        // The extension comes from LocalPath, so a query string is ignored; a path ending in
        // "setup.EXE" yields ".EXE", which is allowed and lowercased in the staged name.
        var extension = Path.GetExtension(installerUri.LocalPath);
        if (!IsAllowedPackageExtension(extension))
        {
            throw new SentinelUpdateTransportException("Installer extension is not allowed.");
        }

        Directory.CreateDirectory(stagingDirectory);
        var invalidNameChars = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and both slash kinds become '_', so a version of "1.2/3"
        // gives "1.2_3"; a null version leaves an empty segment.
        var safeVersion = new string((manifest.Version ?? string.Empty)
            .Select(c => invalidNameChars.Contains(c) || c == '/' || c == '\\' ? '_' : c)
            .ToArray());
        var finalPath = Path.Combine(
            stagingDirectory,
            $"EldeVo-Sentinel-{safeVersion}{extension.ToLowerInvariant()}");

        if (File.Exists(finalPath))
        {
            var existing = new FileInfo(finalPath);
            // The length test short-circuits the hash, so a file of the wrong size is never read;
            // only a file matching both is reused.
            var preverified = existing.Length == manifest.InstallerSizeBytes &&
                await SentinelUpdateFileVerifier
                .VerifySha256Async(finalPath, manifest.InstallerSha256, cancellationToken);

            if (preverified)
            {
                progress?.Report(new SentinelDownloadProgress(
                    SentinelDownloadPhase.Verifying,
                    existing.Length,
                    existing.Length));
                // The digest is upper-cased to match the Convert.ToHexString form returned for
                // fresh downloads.
                return new SentinelStagedUpdate(
                    manifest.Version,
                    finalPath,
                    existing.Length,
                    manifest.InstallerSha256.ToUpperInvariant(),
                    ReusedExistingFile: true);
            }

            // Remove stale or tampered cache entries. The signed manifest, not
            // this local filename, remains the source of truth.
            File.Delete(finalPath);
        }

        // A random segment keeps concurrent downloads apart; for .zip and .exe packages with
        // three-part versions the name fits SentinelUpdateRetention's ".partial" pattern, so an
        // abandoned file can be aged out.
        var partialPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".partial";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, installerUri);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            EnsureSuccess(response, "Installer");
            EnsureAllowedUri(
                response.RequestMessage?.RequestUri ?? installerUri,
                _allowedInstallerHosts,
                "Installer");

            // A declared length must equal the signed size exactly; without one, the byte count
            // below is the only check.
            if (response.Content.Headers.ContentLength is { } contentLength&&
                contentLength != manifest.InstallerSizeBytes)
            {
                throw new SentinelUpdateTransportException(
                    "Installer Content-Length does not match the signed manifest.");
            }

            // CreateNew makes this call throw instead of reusing a file that already exists under
            // the partial name.
            await using var destination = new FileStream(
                partialPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(128 * 1024);
            long total = 0;

            try
            {
                while (true)
                {
                    var read = await source.ReadAsync(
                        rented.AsMemory(0, rented.Length),
                        cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    total += read;
                    // Reading stops as soon as the count passes the signed size, before the excess
                    // chunk is hashed or written.
                    if (total > manifest.InstallerSizeBytes)
                    {
                        throw new SentinelUpdateTransportException(
                            "Installer exceeds the signed size.");
                    }

                    hash.AppendData(rented, 0, read);
                    await destination.WriteAsync(
                        rented.AsMemory(0, read),
                        cancellationToken);

                    // A signed size of 0 or less is reported as an unknown total.
                    progress?.Report(new SentinelDownloadProgress(
                        SentinelDownloadPhase.Downloading,
                        total,
                        manifest.InstallerSizeBytes > 0 ? manifest.InstallerSizeBytes : null));
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(rented);
            }

            // The stream is flushed and closed here because File.Move needs the handle released;
            // the later disposal from await using does nothing more.
            await destination.FlushAsync(cancellationToken);
            await destination.DisposeAsync();

            // A body that ended early, or a chunked response with no declared length, is caught
            // here.
            if (total != manifest.InstallerSizeBytes)
            {
                throw new SentinelUpdateTransportException(
                    "Installer size does not match the signed manifest.");
            }

            progress?.Report(new SentinelDownloadProgress(
                SentinelDownloadPhase.Verifying,
                total,
                total));

            // Hex digits come out upper-case and are compared ignoring case, so a lower-case
            // manifest hash still matches.
            var digest = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(digest, manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new SentinelUpdateTransportException(
                    "Installer SHA-256 does not match the signed manifest.");
            }

            // With overwrite false, a file that appeared at the final path in the meantime makes
            // Move throw, and the catch below removes the partial file.
            File.Move(partialPath, finalPath, overwrite: false);
            return new SentinelStagedUpdate(manifest.Version, finalPath, total, digest, false);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file; the bare throw then
            // rethrows the original exception with its stack.
            try
            {
                if (File.Exists(partialPath))
                {
                    File.Delete(partialPath);
                }
            }
            catch
            {
                // Preserve the original error.
            }

            throw;
        }
    }

    internal static bool IsAllowedPackageExtension(string extension)
    {
        // .msi is allowed here as well as .zip and .exe.
        return string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase);
    }

    private static HashSet<string> NormalizeHosts(
        IEnumerable<string> hosts,
        string parameterName)
    {
        // Blank entries are dropped and the rest trimmed with trailing dots removed, so
        // "Example.com." and "example.com" become one entry.
        var normalized = new HashSet<string>(
            hosts.Where(host => !string.IsNullOrWhiteSpace(host))
                .Select(host => host.Trim().TrimEnd('.')),
            StringComparer.OrdinalIgnoreCase);

        // A list containing only blank entries counts as empty and is rejected.
        if (normalized.Count == 0)
        {
            throw new ArgumentException(
                "At least one host must be allowed.",
                parameterName);
        }

        return normalized;
    }

    private static void EnsureAllowedUri(
        Uri uri,
        HashSet<string> allowedHosts,
        string resourceName)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new SentinelUpdateTransportException($"{resourceName} URL must use HTTPS.");
        }

        // A trailing dot is removed before lookup, matching how the allow lists were normalized.
        var host = uri.Host.TrimEnd('.');
        if (!allowedHosts.Contains(host))
        {
            throw new SentinelUpdateTransportException($"{resourceName} host is not allowed.");
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, string resourceName)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var statusCode = (int)response.StatusCode;
        // The enum name, or the number itself when the code has no named value.
        var reason = response.StatusCode.ToString();
        throw new SentinelUpdateTransportException(
            $"{resourceName} request failed with HTTP {statusCode} ({reason}).");
    }

    private static async Task<byte[]> ReadLimitedAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        using var destination = new MemoryStream();
        var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(
                    rented.AsMemory(0, rented.Length),
                    cancellationToken);
                if (read == 0)
                {
                    break;
                }

                // The limit is checked before writing, so the buffer never grows past
                // maximumBytes; 16 full 16 KiB reads reach exactly 256 KiB, and one more byte
                // throws.
                if (destination.Length + read > maximumBytes)
                {
                    throw new SentinelUpdateTransportException(
                        "Response body exceeds the allowed size.");
                }

                destination.Write(rented, 0, read);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        }

        return destination.ToArray();
    }
}
