namespace Sentinel.Core.CleaningV1.Models;

/// <summary>
/// Volume logique exposé au moteur v1 (indicateurs d'espace disque).
/// </summary>
public sealed class DiskVolumeInfo
{
    /// <summary>
    /// Racine du volume, ex. <c>C:\</c>.
    /// </summary>
    public required string RootPath { get; init; }

    /// <summary>
    /// Étiquette de volume système (peut être vide si non nommé).
    /// </summary>
    public string? VolumeLabel { get; init; }

    public string DriveFormat { get; init; } = string.Empty;

    public long TotalSizeBytes { get; init; }

    public long FreeSizeBytes { get; init; }

    /// <summary>
    /// Lecteur prêt au scan.
    /// </summary>
    public bool IsReady { get; init; }

    /// <summary>
    /// Égal à la racine de la partition système.
    /// </summary>
    public bool IsSystemVolume { get; init; }

    /// <summary>
    /// Not clamped: a free size above the total size would give a negative result, so callers
    /// should not assume zero or more.
    /// </summary>
    public long UsedSizeBytes => TotalSizeBytes - FreeSizeBytes;
}
