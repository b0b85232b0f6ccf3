namespace Sentinel.Core.CleaningV1.Models;

/// <summary>Item count and total size of one category of a scan result.</summary>
public sealed record CategorySummary(ScanCategory Category, int Count, long TotalBytes);
