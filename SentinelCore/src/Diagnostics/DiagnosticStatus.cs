namespace Sentinel.Core.Diagnostics;

/// <summary>Global status of the diagnostic.</summary>
public enum DiagnosticStatus
{
    /// <summary>
    /// Ordered from best to worst; the underlying values follow that order.
    /// </summary>
    Excellent,
    Good,
    Attention,
    Critical
}
