namespace Sentinel.Core.GameMode;

/// <summary>Before/after fan percentages captured while a Game Boost session is applied.</summary>
public sealed record GameBoostSessionFanSample(
    string ChannelId,
    string Name,
    string Kind,
    double? OriginalPercent,
    double? TargetPercent,
    double? CurrentPercent,
    string? RestorationMode = null,
    bool OriginalEstimated = false);
