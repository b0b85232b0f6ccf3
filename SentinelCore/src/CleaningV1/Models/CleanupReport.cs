/*
 * Pairs a scan summary with an execution result and renders a French multi-line text describing
 * the cleanup.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class CleanupReport
{
    public required DeepScanSummary ScanSummary { get; init; }
    public required CleanupExecutionResult ExecutionResult { get; init; }

    public string BuildReadableSummary(IFormatProvider? culture = null)
    {
        // Converts bytes to binary gigabytes with one decimal, so 1610612736 bytes gives 1.5,
        // shown as "1,5 Go" under fr-FR.
        static string ToGo(long bytes, IFormatProvider c) => (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", c) + " Go";

        // With no provider given, numbers use French formatting to match the French wording.
        culture ??= CultureInfo.GetCultureInfo("fr-FR");

        var lines = new List<string>
        {
            "Nettoyage terminé",
            string.Empty,
            $"{ToGo(ExecutionResult.TotalBytesFreed, culture)} libérés",
            $"{ExecutionResult.SucceededCount} éléments supprimés avec succès",
        };

        // The failure line appears only when at least one item failed.
        if (ExecutionResult.FailedCount > 0)
            lines.Add($"{ExecutionResult.FailedCount} éléments n'ont pas pu être supprimés (voir détail)");

        return string.Join(System.Environment.NewLine, lines);
    }
}
