using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <remarks>
/// Les gros fichiers sont SIGNALÉS comme sous-catégorie distincte mais ne sont pas candidats à une
/// suppression automatique : un seuil de taille à lui seul est trop grossier (ISO légitime, archive
/// utilisateur, base applicative…). <c>CountsAsRecoverable</c> reste donc à false ici, sauf action
/// utilisateur explicite.
/// </remarks>
public sealed class LargeFileAnalysisService : ILargeFileAnalysisService
{
    private readonly IRiskClassificationService _riskClassificationService;

    public LargeFileAnalysisService(IRiskClassificationService riskClassificationService)
    {
        _riskClassificationService = riskClassificationService;
    }

    /// <summary>
    /// Returns null below the size threshold or when the path is hard-protected; a file exactly at
    /// the threshold is reported.
    /// </summary>
    public CleanupItem? Evaluate(FileEntry entry, DeepScanOptions options)
    {
        if (entry.SizeBytes < options.LargeFileThresholdBytes)
        {
            return null;
        }

        // Size is shown in MiB with one decimal, e.g. 1,572,864,000 bytes gives "1500.0 Mo".
        var reason = $"Fichier de {entry.SizeBytes / (1024.0 * 1024.0):0.0} Mo, au-dessus du seuil configuré";

        var risk = _riskClassificationService.Classify(ScanCategory.LargeFiles, entry.FullPath, reason);
        if (risk is null)
        {
            return null;
        }

        return new CleanupItem
        {
            Id = $"large-{Guid.NewGuid():N}",
            Path = entry.FullPath,
            Category = ScanCategory.LargeFiles,
            SizeBytes = entry.SizeBytes,
            LastModifiedUtc = entry.LastWriteTimeUtc,
            DetectionReason = reason,
            Risk = risk.Value,
            Recommendation = "À examiner individuellement avant toute suppression",
            CountsAsRecoverable = false,
            UseRecycleBin = true
        };
    }
}
