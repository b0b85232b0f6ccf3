/*
 * Pairs the preferred fan game boost mode with whether a game session is active.
 */
using Sentinel.Core.GameMode;

namespace Sentinel.Core.Ipc;

public sealed record FanGameBoostModeStatus(
    FanGameBoostMode PreferredMode,
    bool GameSessionActive);
