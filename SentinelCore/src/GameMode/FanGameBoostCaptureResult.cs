/*
 * Immutable records reporting the outcome of capturing fan channels, applying or restoring a game
 * boost, and reasserting fan settings at startup.
 */
namespace Sentinel.Core.GameMode;

public sealed record FanGameBoostCaptureResult(
    bool Success,
    IReadOnlyList<FanChannelInfo> Channels,
    string Reason,
    string? Error = null);

public sealed record FanGameBoostApplyResult(
    bool Success,
    FanGameBoostMode Mode,
    string Reason,
    string? Error = null);

public sealed record FanGameBoostRestoreResult(
    bool Success,
    string Reason,
    string? Error = null);

/// <summary>
/// Unlike the other records, this one reports Applied rather than Success, and carries a list of
/// details instead of an optional error.
/// </summary>
public sealed record FanStartupReassertResult(
    bool Applied,
    string Reason,
    IReadOnlyList<string> Details);
