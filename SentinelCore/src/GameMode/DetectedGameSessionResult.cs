/*
 * Carries the outcome of handling a detected game process: acceptance, activity, process identity,
 * game-mode policy, priority state and optional session status.
 */
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Fans;

namespace Sentinel.Core.GameMode;

public sealed record DetectedGameSessionResult(
    bool Accepted,
    bool Active,
    int ProcessId,
    string ExecutableName,
    string DisplayName,
    bool AutoActivatedGameMode,
    GameModePolicy GameMode,
    string Message)
{
    public GameModeProcessPriorityState GameProcessPriority { get; init; } = GameModeProcessPriorityState.Inactive;
    public GameModeSessionStatus? Session { get; init; }
}
