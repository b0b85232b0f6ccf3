using System.Collections.Generic;

namespace Sentinel.Core.Rgb;

/// <summary>
/// State snapshot of the RGB engine.
/// </summary>
public sealed record RgbEngineStatus(
    bool Reachable,
    bool Running,
    bool PawnIoAvailable,
    string? PawnIoMessage,
    string? Error,
    bool Busy = false,
    bool ExclusiveControl = false,
    IReadOnlyList<string>? PausedApps = null);
