/*
 * Records startup repair outcomes: each result holds a status, a message and optionally the
 * commands before and after. The batch counts Repaired results and builds a French summary with
 * one bullet per item.
 */
namespace Sentinel.Core.Startup;

public sealed record StartupRepairResult(
    string ItemName,
    StartupRepairStatus Status,
    string Message,
    string? PreviousCommand = null,
    string? NewCommand = null);

public sealed record StartupRepairBatchResult(IReadOnlyList<StartupRepairResult> Results)
{
    public int RepairedCount => Results.Count(result => result.Status == StartupRepairStatus.Repaired);
    /// <summary>
    /// Counts every non-Repaired status.
    /// </summary>
    public int RemainingCount => Results.Count - RepairedCount;

    public string BuildUserMessage()
    {
        var lines = new List<string>
        {
            $"Réparés : {RepairedCount}/{Results.Count}"
        };

        foreach (var result in Results)
            lines.Add($"• {result.ItemName} : {result.Message}");

        return string.Join(Environment.NewLine, lines);
    }
}
