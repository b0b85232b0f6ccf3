namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Result of an operation against a session. Always carries the resulting session.
/// </summary>
public sealed record PerformanceLabOperationResult(
    bool Success,
    PerformanceLabValidationSession Session,
    string Reason,
    string? Error = null);
