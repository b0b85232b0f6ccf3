namespace Sentinel.Core.GameMode;

/// <summary>
/// How fast a curve-driven speed may fall: Off follows the curve at once, Soft drops 2 points per
/// cycle, Slow 1 point.
/// </summary>
public enum FanSmoothing
{
    Off,
    Soft,
    Slow
}

/// <summary>
/// What GameBoost does with the fans: leave them automatic, raise their floor, or run them at maximum.
/// </summary>
public enum FanGameBoostMode
{
    Automatic,
    Floor,
    Maximum
}

/// <summary>
/// Reads and drives fan channels by channel id; every call reports failure through its error text.
/// </summary>
public interface IFanControlSource
{
    bool TryDetectChannels(out IReadOnlyList<FanChannelInfo> channels, out string? error);

    bool TryReadChannel(string channelId, out double? percent, out double? rpm, out bool isSoftwareControlled, out string? error);

    bool TrySetChannelPercent(string channelId, double percent, out string? error);

    bool TryReturnChannelToAutomatic(string channelId, out string? error);
}

/// <summary>
/// The user's per-channel name and role corrections, keyed by channel id.
/// </summary>
public interface IFanUserMappingStore
{
    IReadOnlyDictionary<string, FanUserMappingEntry> LoadAll();
}
