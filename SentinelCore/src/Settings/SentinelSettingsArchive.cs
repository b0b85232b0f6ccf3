using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Settings;

/// <summary>
/// Archive ZIP portable des reglages utilisateur du produit. L'export est atomique : le ZIP
/// est produit dans un fichier temporaire puis deplace sur la cible. L'import n'ecrase pas
/// les reglages en vigueur directement : il les stage dans <see cref="SentinelSettingsLayout.PendingDirectory"/>.
/// </summary>
public static partial class SentinelSettingsArchive
{
    /// <summary>Fichier racine de l'archive.</summary>
    public const string ManifestName = "manifest.json";

    /// <summary>Marqueur de produit ecrit dans le manifeste.</summary>
    public const string ProductId = "eldevo-sentinel";

    /// <summary>Version du format de l'archive.</summary>
    public const int FormatVersion = 1;

    /// <summary>Taille maximale d'un fichier de reglage pris en compte (4 Mio).</summary>
    public const int MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>Nombre de sauvegardes de securite pre-mise-a-jour conservees.</summary>
    public const int KeepUpdateBackups = 5;

    /// <summary>
    /// Web defaults write camelCase property names in the manifest, and reading matches property
    /// names regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Exporte les reglages connus du produit vers <paramref name="zipPath"/> de maniere
    /// atomique. Un fichier absent est simplement omis du manifeste.
    /// </summary>
    public static SentinelSettingsArchiveResult Export(
        SentinelSettingsLayout layout, string zipPath, string appVersion, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);

        // The temporary file sits next to the target, so a failed export never leaves a partial
        // archive at zipPath. A successful one replaces it with a single move.
        var temporary = zipPath + ".tmp";
        try
        {
            // GetFullPath lets a bare file name still resolve to a parent directory. A root path
            // gives no parent and is skipped.
            var parent = Path.GetDirectoryName(Path.GetFullPath(zipPath));
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Filled while writing, so the manifest lists exactly the entries that made it into
            // the ZIP.
            var files = new List<ManifestFile>();
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var name in SentinelSettingsLayout.KnownNames)
                {
                    // A null result skips the name, so a missing setting is simply left out of
                    // both the ZIP and the manifest.
                    var content = ReadIfSmall(layout.PathOf(name));
                    if (content is null)
                    {
                        continue;
                    }

                    var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                    using (var entryStream = entry.Open())
                    {
                        entryStream.Write(content);
                    }

                    // The hash covers the uncompressed bytes as uppercase hex, and the size is the
                    // uncompressed length.
                    files.Add(new ManifestFile(name, Convert.ToHexString(SHA256.HashData(content)), content.Length));
                }

                // The manifest is written last and only when there is at least one file. An empty
                // export never yields a manifest.
                if (files.Count > 0)
                {
                    var manifest = new Manifest(FormatVersion, ProductId, appVersion,
                        nowUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), files);
                    var manifestEntry = zip.CreateEntry(ManifestName, CompressionLevel.Optimal);
                    using var manifestStream = manifestEntry.Open();
                    manifestStream.Write(Encoding.UTF8.GetBytes(
                        JsonSerializer.Serialize(manifest, JsonOptions)));
                }
            }

            // Checked after the ZIP is disposed, so the temporary file is closed before it is
            // deleted or moved.
            if (files.Count == 0)
            {
                return Fail(temporary, "no-files");
            }

            // overwrite: true replaces an earlier archive at the same path.
            File.Move(temporary, zipPath, overwrite: true);
            return new SentinelSettingsArchiveResult(true, null, files.Select(static file => file.Name).ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Fail(temporary, "io");
        }
    }

    /// <summary>
    /// Valide l'archive puis la stage dans <see cref="SentinelSettingsLayout.PendingDirectory"/>.
    /// </summary>
    public static SentinelSettingsArchiveResult StageImport(SentinelSettingsLayout layout, string zipPath)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var (validation, validated) = Read(zipPath);
        if (!validation.Success)
        {
            return validation;
        }

        try
        {
            // The previous staged set is removed first, so pending files never mix two archives.
            if (Directory.Exists(layout.PendingDirectory))
            {
                Directory.Delete(layout.PendingDirectory, recursive: true);
            }

            Directory.CreateDirectory(layout.PendingDirectory);
            foreach (var (name, content) in validated)
            {
                File.WriteAllBytes(Path.Combine(layout.PendingDirectory, name), content);
            }

            return validation;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SentinelSettingsArchiveResult.Fail("io");
        }
    }

    /// <summary>Indique si une importation est en attente d'application.</summary>
    public static bool HasPendingImport(SentinelSettingsLayout layout) =>
        SentinelSettingsLayout.KnownNames.Any(name =>
            File.Exists(Path.Combine(layout.PendingDirectory, name)));

    /// <summary>
    /// Sauvegarde de securite de l'etat applicatif avant mise a jour, puis rotation des
    /// <see cref="KeepUpdateBackups"/> plus recentes. Retourne l'archive creee ou null.
    /// </summary>
    public static string? BackupBeforeUpdate(SentinelSettingsLayout layout, string fromVersion, DateTime nowUtc)
    {
        try
        {
            // Only letters, digits, '-' and '.' are kept, so the version fits in a file name. For
            // example, "2.1.0 beta/3" becomes "2.1.0beta3".
            var safeVersion = new string(fromVersion.Where(character =>
                char.IsLetterOrDigit(character) || character is '-' or '.').ToArray());
            // The UTC stamp uses the invariant culture and fixed-width digits, so names from one
            // version sort by time.
            var fileName = "settings-before-update-" +
                (safeVersion.Length == 0 ? "inconnue" : safeVersion) + "-" +
                nowUtc.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
            var zipPath = Path.Combine(layout.BackupsDirectory, fileName);
            var result = Export(layout, zipPath, fromVersion, nowUtc);
            if (!result.Success)
            {
                return null;
            }

            // Pruning runs only after a successful export, so a failed backup never removes older
            // ones.
            PruneUpdateBackups(layout);
            return zipPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException also covers ArgumentNullException, so a null fromVersion ends here
            // with null.
            return null;
        }
    }

    internal static void PruneUpdateBackups(SentinelSettingsLayout layout)
    {
        try
        {
            if (!Directory.Exists(layout.BackupsDirectory))
            {
                return;
            }

            // Keeps the first KeepUpdateBackups paths in descending order of their UTC stamp (the
            // last 15 characters of the name) and deletes the rest. With five or fewer files,
            // nothing is deleted.
            foreach (var path in Directory.GetFiles(layout.BackupsDirectory, "settings-before-update-*.zip")
                         .OrderByDescending(static path => Path.GetFileNameWithoutExtension(path)[^15..], StringComparer.Ordinal)
                         .ThenByDescending(static path => path, StringComparer.Ordinal)
                         .Skip(KeepUpdateBackups))
            {
                File.Delete(path);
            }
        }
        // La purge reste un mieux-vivre : l'erreur ne remonte jamais.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// True only for a JSON object root. Arrays, scalars, empty content and malformed JSON give
    /// false.
    /// </summary>
    private static bool IsJsonObject(byte[] content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deleting the temporary file is best effort. A failed delete is ignored, so the caller still
    /// gets the original code.
    /// </summary>
    private static SentinelSettingsArchiveResult Fail(string temporary, string code)
    {
        try
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return SentinelSettingsArchiveResult.Fail(code);
    }

    /// <summary>
    /// Bytes is the uncompressed length, matching the bytes hashed into Sha256.
    /// </summary>
    private sealed record ManifestFile(string Name, string Sha256, long Bytes);

    private sealed record Manifest(int Format, string Product, string AppVersion, string CreatedUtc,
        IReadOnlyList<ManifestFile> Files);
}
