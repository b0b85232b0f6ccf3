namespace Sentinel.Core.Diagnostics;

/// <summary>
/// One diagnostic run. Advice is null when the run was read back from history, which does not keep
/// it.
/// </summary>
public sealed record DiagnosticResult(
    DateTime Timestamp,
    DiagnosticStatus Status,
    IReadOnlyList<DiagnosticFinding> Findings,
    IReadOnlyList<string> Recommendations,
    IReadOnlyList<string> CheckedComponents,
    IReadOnlyList<string> UnavailableComponents,
    IReadOnlyList<DiagnosticAdvice>? Advice = null);
