namespace Sentinel.Core.Alerts;

public enum AlertSeverity
{
    /// <summary>
    /// Ordered from least to most severe; reordering changes any numeric comparison of severities.
    /// </summary>
    Information,
    Attention,
    Important,
    Critical,
    /// <summary>Other names of Information and Important.</summary>
    Info = Information,
    Warning = Important
}
