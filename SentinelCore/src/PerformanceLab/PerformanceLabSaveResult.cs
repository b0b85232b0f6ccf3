namespace Sentinel.Core.PerformanceLab;

/// <summary>Result of an explicit profile save request.</summary>
public sealed record PerformanceLabSaveResult(bool Success, string? Error);
