using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

// ---------------------------------------------------------------------------
// DuplicateGroupsIndex — primary in-memory index for the Doublons page.
//
// Stores lightweight per-GROUP summaries (count, sizes, kept path) instead of
// one row per copy, so the grid scales to very large numbers of groups.
// Per-copy child rows are loaded lazily on demand via GetGroupCopies.
//
// User swap: SetKeptPath lets the user change which copy is protected in
// a group (override layer kept/original paths in a dictionary; the underlying
// DuplicateGroup is immutable). GetKeptPath + per-copy rows reflect the
// override transparently, and GetGroupSummary's totals are recomputed.
// ---------------------------------------------------------------------------
public sealed class DuplicateGroupsIndex
{
    /// <summary>
    /// Sorted by PotentialRecoverableBytes descending in Build before the constructor runs, so
    /// positions here are the display order used by GetGroupPage.
    /// </summary>
    private readonly List<DuplicateGroupSummary> _groupSummaries;
    /// <summary>
    /// Maps each GroupId to its position in _groupSummaries. It is built after the sort, so
    /// RecomputeGroupSummary can replace a summary in place without disturbing paging.
    /// </summary>
    private readonly Dictionary<string, int> _summaryIndexByGroupId;
    private readonly Dictionary<string, DuplicateGroup> _groupsById;
    private readonly Dictionary<string, CleanupItem> _itemsByPath;
    private readonly IRiskClassificationService _riskClassificationService;
    private readonly Dictionary<string, string> _keptPathOverrides = new(StringComparer.OrdinalIgnoreCase);

    // Totals kept in mutable fields instead of LINQ-computed each access —
    // SetKeptPath must adjust them O(1) per swap (recomputing a sum over 1M
    // groups per swap is O(n)).
    private long _totalPotentialRecoverableBytes;
    private long _totalSafeRecoverableBytes;
    private long _totalToReviewRecoverableBytes;

    private DuplicateGroupsIndex(
        List<DuplicateGroupSummary> groupSummaries,
        Dictionary<string, DuplicateGroup> groupsById,
        Dictionary<string, CleanupItem> itemsByPath,
        IRiskClassificationService riskClassificationService)
    {
        _groupSummaries = groupSummaries;
        _groupsById = groupsById;
        _itemsByPath = itemsByPath;
        _riskClassificationService = riskClassificationService;
        _summaryIndexByGroupId = new Dictionary<string, int>(groupSummaries.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < groupSummaries.Count; i++)
            _summaryIndexByGroupId[groupSummaries[i].GroupId] = i;

        TotalGroups = groupSummaries.Count;
        // Counts are widened to long before summing so very large scans cannot overflow int.
        TotalFilesConcerned = groupsById.Values.Sum(g => (long)g.FilePaths.Count);
        _totalPotentialRecoverableBytes = groupSummaries.Sum(s => s.PotentialRecoverableBytes);
        _totalSafeRecoverableBytes = groupSummaries.Sum(s => s.SafeRecoverableBytes);
        _totalToReviewRecoverableBytes = groupSummaries.Sum(s => s.ToReviewRecoverableBytes);
    }

    public int TotalGroups { get; }

    public long TotalFilesConcerned { get; }

    public long TotalPotentialRecoverableBytes => _totalPotentialRecoverableBytes;

    public long TotalSafeRecoverableBytes => _totalSafeRecoverableBytes;

    public long TotalToReviewRecoverableBytes => _totalToReviewRecoverableBytes;

    public static DuplicateGroupsIndex Build(
        IReadOnlyList<DuplicateGroup> groups,
        IReadOnlyList<CleanupItem> items,
        IRiskClassificationService riskClassificationService)
    {
        Dictionary<string, CleanupItem> itemsByPath = new(StringComparer.OrdinalIgnoreCase);
        foreach (CleanupItem item in items)
        {
            if (item.Category != ScanCategory.DuplicateFiles)
                continue;

            // Only DuplicateFiles items are indexed. A later item with the same path (ignoring
            // case) replaces an earlier one.
            itemsByPath[item.Path] = item;
        }

        Dictionary<string, DuplicateGroup> groupsById = new(groups.Count);
        List<DuplicateGroupSummary> summaries = new(groups.Count);

        foreach (DuplicateGroup group in groups)
        {
            groupsById[group.GroupId] = group;
            // No overrides exist yet at build time, so the engine's KeptPath is used directly.
            summaries.Add(ComputeGroupSummary(group, group.KeptPath, itemsByPath, riskClassificationService));
        }

        // Default order: biggest physical gain first.
        summaries.Sort(static (a, b) => b.PotentialRecoverableBytes.CompareTo(a.PotentialRecoverableBytes));

        return new DuplicateGroupsIndex(summaries, groupsById, itemsByPath, riskClassificationService);
    }

    public int GetGroupPageCount(int pageSize)
    {
        if (_groupSummaries.Count == 0 || pageSize <= 0)
            return 0;

        // Ceiling division. For example, 25 groups with a page size of 10 give 3 pages.
        return (_groupSummaries.Count + pageSize - 1) / pageSize;
    }

    public IReadOnlyList<DuplicateGroupSummary> GetGroupPage(int pageIndex, int pageSize)
    {
        if (pageSize <= 0 || pageIndex < 0)
            return Array.Empty<DuplicateGroupSummary>();

        int skip = pageIndex * pageSize;
        // A page past the end returns an empty list, not an error.
        if (skip >= _groupSummaries.Count)
            return Array.Empty<DuplicateGroupSummary>();

        int take = Math.Min(pageSize, _groupSummaries.Count - skip);
        // GetRange returns a new list, so callers cannot reorder the index through the page.
        return _groupSummaries.GetRange(skip, take);
    }

    public DuplicateGroupSummary? TryGetGroupSummary(string groupId)
    {
        return _summaryIndexByGroupId.TryGetValue(groupId, out int index) ? _groupSummaries[index] : null;
    }

    public int GetGroupCopyCount(string groupId)
    {
        return _groupsById.TryGetValue(groupId, out DuplicateGroup? group) ? group.FilePaths.Count : 0;
    }

    public int GetGroupCopyPageCount(string groupId, int pageSize)
    {
        int count = GetGroupCopyCount(groupId);
        if (count == 0 || pageSize <= 0)
            return 0;

        // Same ceiling division applied to one group's copies. An unknown group has 0 copies and
        // so 0 pages.
        return (count + pageSize - 1) / pageSize;
    }

    /// <summary>
    /// Effective kept path — override if the user swapped, else the
    /// engine's choice.
    /// </summary>
    public string GetKeptPath(string groupId)
    {
        // A user override always wins over the engine's choice.
        if (_keptPathOverrides.TryGetValue(groupId, out string? overridePath))
            return overridePath;

        // Unknown groups yield an empty string, which matches no path.
        return _groupsById.TryGetValue(groupId, out DuplicateGroup? group)
            ? group.KeptPath
            : string.Empty;
    }

    /// <summary>
    /// User swaps which copy is protected in a group. newKeptPath must be
    /// a member of the group. Totals are recomputed.
    /// </summary>
    public bool SetKeptPath(string groupId, string newKeptPath)
    {
        if (!_groupsById.TryGetValue(groupId, out DuplicateGroup? group))
            return false;

        // Membership is checked case-insensitively, so newKeptPath may differ in case from the
        // stored path. The override keeps the caller's spelling.
        if (!group.FilePaths.Any(path => string.Equals(path, newKeptPath, StringComparison.OrdinalIgnoreCase)))
            return false;

        // A repeated swap overwrites the earlier override. Swapping back to the engine's path
        // still stores an override, which BuildSyntheticItemsForDemotedOriginalKeptPaths skips.
        _keptPathOverrides[groupId] = newKeptPath;
        RecomputeGroupSummary(group);
        return true;
    }

    /// <summary>
    /// The kept copy is rendered first (IsKept = true), then all remaining copies
    /// sorted alphabetically by path, paginated.
    /// </summary>
    public IReadOnlyList<DuplicateCopyRow> GetGroupCopies(string groupId, int pageIndex, int pageSize)
    {
        if (pageSize <= 0 || pageIndex < 0)
            return Array.Empty<DuplicateCopyRow>();

        if (!_groupsById.TryGetValue(groupId, out DuplicateGroup? group))
            return Array.Empty<DuplicateCopyRow>();

        // The effective kept path is read once so that every row in this call agrees on which copy
        // is kept.
        string keptPath = GetKeptPath(groupId);
        // Kept row first, then the rest alphabetical (OrderBy is stable, so the
        // alphabetical order survives inside the IsKept=false partition).
        List<DuplicateCopyRow> ordered = group.FilePaths
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(path => BuildCopyRow(group, path, string.Equals(path, keptPath, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(row => row.IsKept)
            .ToList();

        // Paging applies after ordering, so the kept copy is always the first row of page 0.
        int skip = pageIndex * pageSize;
        if (skip >= ordered.Count)
            return Array.Empty<DuplicateCopyRow>();

        int take = Math.Min(pageSize, ordered.Count - skip);
        return ordered.GetRange(skip, take);
    }

    /// <summary>
    /// An override that demotes the original kept path to a removable
    /// copy leaves a selection without a CleanupItem for that path — we
    /// synthesize DuplicateFiles items for those paths so the cleanup pipeline
    /// can still act on them.
    /// </summary>
    public IReadOnlyList<CleanupItem> BuildSyntheticItemsForDemotedOriginalKeptPaths()
    {
        List<CleanupItem> synthetic = new();

        foreach (KeyValuePair<string, string> entry in _keptPathOverrides)
        {
            string groupId = entry.Key;
            string newKeptPath = entry.Value;

            if (!_groupsById.TryGetValue(groupId, out DuplicateGroup? group))
                continue;

            string originalKeptPath = group.KeptPath;
            if (string.Equals(originalKeptPath, newKeptPath, StringComparison.OrdinalIgnoreCase))
                continue; // override points back to the original kept path

            // Only paths with no engine CleanupItem need a synthetic one. Otherwise the pipeline
            // would see two items for the same path.
            if (_itemsByPath.ContainsKey(originalKeptPath))
                continue; // engine already created a CleanupItem for this path

            DuplicateCopyRow row = BuildCopyRow(group, originalKeptPath, isKept: false);

            synthetic.Add(new CleanupItem
            {
                Id = row.ItemId,
                Path = row.Path,
                Category = ScanCategory.DuplicateFiles,
                SizeBytes = row.SizeBytes,
                LastModifiedUtc = DateTime.UtcNow,
                DetectionReason = row.DetectionReason,
                Risk = row.Risk,
                Recommendation = row.Recommendation,
                CountsAsRecoverable = row.Risk == RiskLevel.Green,
                DuplicateGroupId = groupId,
                UseRecycleBin = true
            });
        }

        return synthetic;
    }

    /// <summary>
    /// Re-evaluates PotentialRecoverableBytes / SafeRecoverableBytes /
    /// ToReviewRecoverableBytes for a group against the current kept override
    /// (or the engine's choice if no override exists), adjusting the running
    /// totals in O(1).
    /// </summary>
    private void RecomputeGroupSummary(DuplicateGroup group)
    {
        // A group without a summary leaves the totals unchanged.
        if (!_summaryIndexByGroupId.TryGetValue(group.GroupId, out int summaryIndex))
            return;

        DuplicateGroupSummary before = _groupSummaries[summaryIndex];
        // GetKeptPath is called after the override is stored in SetKeptPath, so the new summary
        // reflects the swap.
        DuplicateGroupSummary after = ComputeGroupSummary(group, GetKeptPath(group.GroupId), _itemsByPath, _riskClassificationService);
        _groupSummaries[summaryIndex] = after;

        // Running totals are adjusted by the difference between the old and new summary rather
        // than re-summed. For example, a group going from 300 to 500 recoverable bytes adds 200 to
        // the total. Every change to _groupSummaries must go through here or the totals drift.
        _totalPotentialRecoverableBytes += after.PotentialRecoverableBytes - before.PotentialRecoverableBytes;
        _totalSafeRecoverableBytes += after.SafeRecoverableBytes - before.SafeRecoverableBytes;
        _totalToReviewRecoverableBytes += after.ToReviewRecoverableBytes - before.ToReviewRecoverableBytes;
    }

    private static DuplicateGroupSummary ComputeGroupSummary(
        DuplicateGroup group,
        string keptPath,
        Dictionary<string, CleanupItem> itemsByPath,
        IRiskClassificationService riskClassificationService)
    {
        long potential = 0;
        long safe = 0;
        long toReview = 0;

        foreach (string path in group.FilePaths)
        {
            // Comparison ignores case. If keptPath matches no entry, every copy counts as
            // recoverable.
            if (string.Equals(path, keptPath, StringComparison.OrdinalIgnoreCase))
                continue; // the kept copy is never recoverable

            (RiskLevel risk, _, _, long size) = ResolveCopyClassification(group, path, itemsByPath, riskClassificationService);
            potential += size;

            if (risk == RiskLevel.Green)
                safe += size;
            else
                toReview += size;
        }

        return new DuplicateGroupSummary(
            group.GroupId,
            group.FilePaths.Count,
            group.FileSizeBytes,
            potential,
            safe,
            toReview,
            keptPath);
    }

    private DuplicateCopyRow BuildCopyRow(DuplicateGroup group, string path, bool isKept)
    {
        (RiskLevel risk, string itemId, string detectionReason, long size) = ResolveCopyClassification(group, path, _itemsByPath, _riskClassificationService);

        // The recommendation text shown to the user depends on kept status first, then on risk.
        string recommendation = isKept
            ? "Copie conservée : protégée tant qu'une autre copie n'est pas choisie à sa place."
            : (risk == RiskLevel.Green
                ? "Peut être supprimé sans risque, régénéré automatiquement si nécessaire"
                : "À vérifier avant suppression");

        // The kept row carries no ItemId, so it cannot be selected for cleanup from the grid.
        return new DuplicateCopyRow(path, size, isKept, isKept ? null : itemId, risk, recommendation, detectionReason);
    }

    private static (RiskLevel Risk, string ItemId, string DetectionReason, long SizeBytes) ResolveCopyClassification(
        DuplicateGroup group,
        string path,
        Dictionary<string, CleanupItem> itemsByPath,
        IRiskClassificationService riskClassificationService)
    {
        // An engine CleanupItem for the path takes precedence over the classifier, including its
        // risk, id and size.
        if (itemsByPath.TryGetValue(path, out CleanupItem? linkedItem))
        {
            return (linkedItem.Risk, linkedItem.Id, linkedItem.DetectionReason, linkedItem.SizeBytes);
        }

        // No per-path disk I/O here: the size comes from the group and, when the
        // classifier has no verdict, the copy defaults to YELLOW.
        string defaultReason = $"Copie identique ({group.FilePaths.Count} copies au total, conservée par défaut par le moteur)";
        RiskLevel? risk = riskClassificationService.Classify(ScanCategory.DuplicateFiles, path, defaultReason);
        string itemId = BuildSwapItemId(group.GroupId, path);

        // An unclassified copy counts as Yellow, so its bytes go to ToReview and not Safe. Its
        // size is the group's per-file size.
        return (risk ?? RiskLevel.Yellow, itemId, defaultReason, group.FileSizeBytes);
    }

    private static string BuildSwapItemId(string groupId, string path)
    {
        // Produces ids such as "dup-kept-swap::g1::C:\a.txt". The prefix keeps them apart from
        // engine item ids, and the same group and path always give the same id.
        return $"dup-kept-swap::{groupId}::{path}";
    }
}

// ---------------------------------------------------------------------------
// DuplicateGroupSummary — one immutable record per duplicate group, loaded
// eagerly. CopyCount counts every entry of group.FilePaths, kept included.
// ---------------------------------------------------------------------------
public sealed record DuplicateGroupSummary(
    string GroupId,
    int CopyCount,
    long SizeEachBytes,
    long PotentialRecoverableBytes,
    long SafeRecoverableBytes,
    long ToReviewRecoverableBytes,
    string KeptPath);

// ---------------------------------------------------------------------------
// DuplicateCopyRow — one on-demand child row, materialized only for the
// expanded group's visible page.
// ---------------------------------------------------------------------------
public sealed record DuplicateCopyRow(
    string Path,
    long SizeBytes,
    bool IsKept,
    string? ItemId,
    RiskLevel Risk,
    string Recommendation,
    string DetectionReason);
