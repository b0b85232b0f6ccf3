using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.Licensing;

/// <summary>
/// Keeps the last verified envelope as JSON at the given path. The envelope stays signed, so the
/// cache is verified again on every load; a missing or unreadable file loads as null.
/// </summary>
public sealed class SentinelLicenseCacheStore
{
    private readonly string _path;

    public SentinelLicenseCacheStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public SentinelSignedLicenseEnvelope? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<SentinelSignedLicenseEnvelope>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Best effort: a cache that cannot be written only means the next start verifies again.
    /// </summary>
    public void Save(SentinelSignedLicenseEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        try
        {
            DriverFileSupport.WriteAtomically(_path, JsonSerializer.Serialize(envelope));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
