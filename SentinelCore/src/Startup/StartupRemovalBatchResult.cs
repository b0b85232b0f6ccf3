/*
 * Wraps per-item removal outcomes, counts those with Removed status and builds a French summary: a
 * removed/total header, then one bullet per item in input order.
 */
namespace Sentinel.Core.Startup;

public sealed record StartupRemovalBatchResult(IReadOnlyList<StartupRemovalResult> Results)
{
    public int RemovedCount => Results.Count(result => result.Status == StartupRemovalStatus.Removed);

    /// <summary>
    /// Counts every non-Removed status.
    /// </summary>
    public int RemainingCount => Results.Count - RemovedCount;

    public string BuildUserMessage()
    {
        var lines = new List<string>
        {
            $"Entrées supprimées : {RemovedCount}/{Results.Count}"
        };

        foreach (var result in Results)
            lines.Add($"• {result.ItemName} : {result.Message}");

        return string.Join(Environment.NewLine, lines);
    }
}
