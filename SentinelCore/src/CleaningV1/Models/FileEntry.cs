namespace Sentinel.Core.CleaningV1.Models;

/// <summary>
/// Entrée fichier issue du scan intra volume.
/// </summary>
public sealed class FileEntry
{
    public required string FullPath { get; init; }

    public long SizeBytes { get; init; }

    public DateTime LastWriteTimeUtc { get; init; }

    public DateTime CreationTimeUtc { get; init; }

    /// <summary>
    /// Reparse point NTFS (lien symbolique, junction, etc.).
    /// </summary>
    public bool IsReparsePoint { get; init; }

    /// <summary>
    /// Stored as given; nothing here lowercases the value or adds a dot, so the scan must produce
    /// it in the expected form.
    /// </summary>
    public string ExtensionLower { get; init; } = string.Empty;
}
