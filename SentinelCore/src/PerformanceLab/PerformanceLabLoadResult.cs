using System.Collections.Generic;

namespace Sentinel.Core.PerformanceLab;

/// <summary>Result of enumerating persisted validation sessions.</summary>
public sealed record PerformanceLabLoadResult(
    PerformanceLabStoreStatus Status,
    IReadOnlyList<PerformanceLabValidationSession> Sessions,
    string? Warning);
