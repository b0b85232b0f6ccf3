namespace Sentinel.Core.Updating;

/// <summary>
/// The signed description of one release, read from the envelope's payload (JSON, camelCase names).
/// App and Service ship together, so AppVersion and ServiceVersion repeat Version.
/// </summary>
public sealed record SentinelUpdateManifest(
    int SchemaVersion,
    string Product,
    string Channel,
    string Version,
    DateTimeOffset PublishedAtUtc,
    string InstallerUrl,
    string InstallerSha256,
    long InstallerSizeBytes,
    string AppVersion,
    string ServiceVersion);
