/*
 * Groups scan items by category once, sorts each group largest-first and builds per-category count
 * and total-size summaries in a fixed display rank, so later page requests only slice lists that
 * are already sorted. The constructor is private, so Build is the only way to get an instance.
 */
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>
/// Fast grouping + per-category pagination over a cleanup scan result.
/// Build once when scan completes; UI requests pages cheaply.
/// </summary>
public sealed class CleanupResultsIndex
{
    private readonly Dictionary<ScanCategory, List<CleanupItem>> _byCategory;

    private CleanupResultsIndex(
        Dictionary<ScanCategory, List<CleanupItem>> byCategory,
        IReadOnlyList<CategorySummary> categorySummaries)
    {
        _byCategory = byCategory;
        CategorySummaries = categorySummaries;
    }

    public IReadOnlyList<CategorySummary> CategorySummaries { get; }

    public static CleanupResultsIndex Build(IReadOnlyList<CleanupItem> items)
    {
        var byCategory = new Dictionary<ScanCategory, List<CleanupItem>>();
        foreach (var item in items)
        {
            if (!byCategory.TryGetValue(item.Category, out var list))
            {
                list = new List<CleanupItem>();
                byCategory[item.Category] = list;
            }

            list.Add(item);
        }

        var summaries = new List<CategorySummary>(byCategory.Count);
        foreach (var (category, list) in byCategory)
        {
            // Comparing b against a sorts each category by size in descending order, so page 0
            // holds the biggest items.
            list.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            summaries.Add(new CategorySummary(
                category,
                list.Count,
                list.Sum(i => i.SizeBytes)));
        }

        // Categories missing from CategoryDisplayOrder get rank 99 and sort after all listed ones;
        // List.Sort is not stable, so several such categories have no fixed order among
        // themselves.
        summaries.Sort((a, b) => CategoryDisplayOrder(a.Category).CompareTo(CategoryDisplayOrder(b.Category)));

        return new CleanupResultsIndex(byCategory, summaries);
    }

    /// <summary>
    /// A category with no items in the scan has no key, so it reports 0 instead of throwing.
    /// </summary>
    public int GetItemCount(ScanCategory category)
        => _byCategory.TryGetValue(category, out var list) ? list.Count : 0;

    public int GetPageCount(ScanCategory category, int pageSize)
    {
        var count = GetItemCount(category);
        if (count == 0 || pageSize <= 0) return 0;
        // Ceiling division: 25 items with pageSize 10 gives (25 + 9) / 10 = 3 pages.
        return (count + pageSize - 1) / pageSize;
    }

    public IReadOnlyList<CleanupItem> GetPage(ScanCategory category, int pageIndex, int pageSize)
    {
        if (pageSize <= 0 || pageIndex < 0) return Array.Empty<CleanupItem>();
        if (!_byCategory.TryGetValue(category, out var list)) return Array.Empty<CleanupItem>();

        var start = pageIndex * pageSize;
        // Past the end gives an empty page, not an exception: pageIndex 3, pageSize 10 and 25
        // items gives start 30 >= 25.
        if (start >= list.Count) return Array.Empty<CleanupItem>();

        // The last page is clamped: pageIndex 2 gives start 20 and count Math.Min(10, 5) = 5.
        var count = Math.Min(pageSize, list.Count - start);
        return list.GetRange(start, count);
    }

    private static int CategoryDisplayOrder(ScanCategory category) => category switch
    {
        ScanCategory.DuplicateFiles => 0,
        ScanCategory.LargeFiles => 1,
        ScanCategory.TemporaryFiles => 2,
        ScanCategory.SafeCaches => 3,
        ScanCategory.NonCriticalLogs => 4,
        ScanCategory.OldFilesToReview => 5,
        ScanCategory.OldDownloadsToReview => 6,
        ScanCategory.OldFoldersToReview => 7,
        ScanCategory.AppResidue => 8,
        ScanCategory.RecycleBin => 9,
        ScanCategory.WindowsLeftovers => 10,
        _ => 99
    };
}
