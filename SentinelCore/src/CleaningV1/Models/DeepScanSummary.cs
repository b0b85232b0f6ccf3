/*
 * Results of a deep scan: byte totals split into safe and to-review amounts, per-category counts,
 * the detected items and duplicate groups, timing, error count and cancellation state. It also
 * builds a French headline text from these values.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class DeepScanSummary
{
    public long SafeToCleanBytes { get; init; }
    public long PotentialToReviewBytes { get; init; }
    public int DuplicateFileCount { get; init; }
    public int LargeFileCount { get; init; }
    public int OldFolderCount { get; init; }
    public int AppResidueCandidateCount { get; init; }
    public required IReadOnlyList<CleanupItem> Items { get; init; }
    public required IReadOnlyList<DuplicateGroup> DuplicateGroups { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime CompletedAtUtc { get; init; }
    /// <summary>
    /// Computed on each read from the two timestamps, so if neither is set both are
    /// DateTime.MinValue and the duration is zero.
    /// </summary>
    public TimeSpan Duration => CompletedAtUtc - StartedAtUtc;
    public bool WasCancelled { get; init; }
    public int ErrorsEncountered { get; init; }

    public string BuildHeadlineSummary(IFormatProvider? culture = null)
    {
        static string ToGo(long bytes, IFormatProvider c) => (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", c) + " Go";

        // Without a provider the text uses fr-FR formatting, so half a gigabyte appears as "0,5
        // Go".
        culture ??= CultureInfo.GetCultureInfo("fr-FR");

        // A cancelled scan gets a headline that marks its results as partial instead of finished.
        var lines = new List<string>
        {
            WasCancelled ? "Analyse annulée (résultats partiels)" : "Analyse terminée",
            string.Empty,
            $"{ToGo(SafeToCleanBytes, culture)} sûrs à nettoyer",
            $"{ToGo(PotentialToReviewBytes, culture)} supplémentaires à examiner",
            $"{DuplicateFileCount} doublons",
            $"{LargeFileCount} gros fichiers",
            $"{OldFolderCount} anciens dossiers",
            $"{AppResidueCandidateCount} résidus possibles d'applications",
        };

        return string.Join(System.Environment.NewLine, lines);
    }
}
