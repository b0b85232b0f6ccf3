/*
 * Gathers the user-selected items into a plan and derives the byte total and the need for
 * confirmation from them.
 */
namespace Sentinel.Core.CleaningV1.Models;

using System.Collections.Generic;
using System.Linq;

public sealed class CleanupPlan
{
    public required IReadOnlyList<CleanupItem> SelectedItems { get; init; }
    public long TotalBytesToRecover => SelectedItems.Sum(i => i.SizeBytes);
    /// <summary>
    /// Any item whose risk is not Green forces a second confirmation, and an empty plan needs none.
    /// </summary>
    public bool RequiresDoubleConfirmation => SelectedItems.Any(i => i.Risk != RiskLevel.Green);

    public static CleanupPlan FromScanResults(IEnumerable<CleanupItem> allItems)
    {
        return new CleanupPlan
        {
            SelectedItems = allItems.Where(i => i.IsSelectedByUser).ToList(),
        };
    }
}
