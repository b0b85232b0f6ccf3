/*
 * Posts a device's identity and the app version, with a bearer token, to the license backend's
 * verify endpoint and returns the signed envelope from the JSON reply. The constructor refuses a
 * base address that is neither HTTPS nor loopback. VerifyAsync throws on blank arguments, a
 * non-success status or a reply without an envelope, so callers get either an envelope or an
 * exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sentinel.Core.Licensing;

public sealed record SentinelLicenseVerifyRequest(
    string DeviceId,
    string MachineName,
    int DeviceSchemaVersion,
    string AppVersion);

public sealed record SentinelLicenseVerifyResponse(
    SentinelSignedLicenseEnvelope? Envelope);

public sealed class SentinelLicenseApiClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public SentinelLicenseApiClient(HttpClient http, Uri baseUri)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));

        // Plain HTTP is accepted only when the host is loopback; plain HTTP to any other host
        // makes the constructor throw.
        if (!IsSecureOrLoopback(_baseUri))
            throw new ArgumentException("Sentinel license backend must use HTTPS.", nameof(baseUri));
    }

    public async Task<SentinelSignedLicenseEnvelope> VerifyAsync(
        string bearerToken,
        SentinelDeviceIdentity device,
        string appVersion,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bearerToken);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);

        var body = new SentinelLicenseVerifyRequest(
            device.DeviceId,
            device.MachineName,
            device.SchemaVersion,
            appVersion.Trim());

        // The relative path starts with a slash, so combining it with the base replaces any path
        // on the base address: a base ending in /app/ still posts to
        // /api/v1/sentinel/license/verify at the host root.
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, "/api/v1/sentinel/license/verify"))
        {
            Content = JsonContent.Create(body)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken.Trim());

        // ResponseHeadersRead returns as soon as the headers arrive, so the status check runs
        // before the body is read. Disposing the response releases the connection.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A JSON null body gives a null payload, which is handled the same way as a missing
        // envelope.
        var payload = await response.Content.ReadFromJsonAsync<SentinelLicenseVerifyResponse>(cancellationToken);
        var envelope = payload?.Envelope;
        if (envelope is null)
            throw new JsonException("Sentinel license response has no envelope.");

        return envelope;
    }

    private static bool IsSecureOrLoopback(Uri uri)
    {
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;

        return uri.IsLoopback;
    }
}
