namespace Sentinel.Core.CleaningV1.Models;

/// <summary>
/// Groupe de doublons intra volume identifiés par hash de contenu.
/// </summary>
public sealed class DuplicateGroup
{
    public required string GroupId { get; init; }

    public required string KeptPath { get; init; }

    /// <summary>
    /// Matching uses a case-insensitive comparison, so two paths differing only in letter case both
    /// count as the kept file.
    /// </summary>
    public required IReadOnlyList<string> FilePaths { get; init; }

    public long FileSizeBytes { get; init; }

    public required string ContentHash { get; init; }

    /// <summary>
    /// Chemins proposés au nettoyage ; le gardien <see cref="KeptPath"/> n'entre jamais ici.
    /// </summary>
    public IReadOnlyList<string> RemovableCandidatePaths =>
        FilePaths.Where(p => !string.Equals(p, KeptPath, StringComparison.OrdinalIgnoreCase)).ToList();
}
