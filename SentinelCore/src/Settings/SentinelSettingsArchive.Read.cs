using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sentinel.Core.Settings;

public static partial class SentinelSettingsArchive
{
    /// <summary>
    /// Reads an archive made by <see cref="Export"/> and checks it whole: manifest format and product,
    /// known names only, each listed file present with its size and SHA-256, each a JSON object. Any
    /// failure returns "invalid-archive" (or "io") and no file.
    /// </summary>
    private static (SentinelSettingsArchiveResult Validation, IReadOnlyList<(string Name, byte[] Content)> Files) Read(string zipPath)
    {
        var invalid = (SentinelSettingsArchiveResult.Fail("invalid-archive"), Array.Empty<(string, byte[])>());
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var manifestBytes = ReadEntry(zip.GetEntry(ManifestName));
            var manifest = manifestBytes is null ? null : JsonSerializer.Deserialize<Manifest>(manifestBytes, JsonOptions);
            if (manifest?.Files is not { Count: > 0 } listed || manifest.Format != FormatVersion
                || !string.Equals(manifest.Product, ProductId, StringComparison.Ordinal)
                || listed.Select(static file => file?.Name).Distinct(StringComparer.Ordinal).Count() != listed.Count)
            {
                return invalid;
            }

            var files = new List<(string Name, byte[] Content)>();
            foreach (var file in listed)
            {
                if (file is null || !SentinelSettingsLayout.KnownNames.Contains(file.Name, StringComparer.Ordinal))
                {
                    return invalid;
                }

                var content = ReadEntry(zip.GetEntry(file.Name));
                if (content is null || content.Length != file.Bytes || !IsJsonObject(content)
                    || !string.Equals(Convert.ToHexString(SHA256.HashData(content)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return invalid;
                }

                files.Add((file.Name, content));
            }

            return (new SentinelSettingsArchiveResult(true, null, files.Select(static file => file.Name).ToArray()), files);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or NotSupportedException)
        {
            return invalid;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (SentinelSettingsArchiveResult.Fail("io"), Array.Empty<(string, byte[])>());
        }
    }

    /// <summary>
    /// Null for a missing entry or one over <see cref="MaxFileBytes"/>, read before any byte is taken.
    /// </summary>
    private static byte[]? ReadEntry(ZipArchiveEntry? entry)
    {
        if (entry is null || entry.Length > MaxFileBytes)
        {
            return null;
        }

        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The content of a setting file, or null when it is missing, unreadable or over
    /// <see cref="MaxFileBytes"/>.
    /// </summary>
    private static byte[]? ReadIfSmall(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length <= MaxFileBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
