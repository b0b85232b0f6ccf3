namespace Sentinel.Core.GameMode;

public enum GameDetectionCandidateState
{
    NewCandidate,
    Observing,
    Stabilized
}

public sealed class GameModePolicyChangedEventArgs(GameModePolicy policy) : EventArgs
{
    public GameModePolicy Policy { get; } = policy;
}

/// <summary>
/// What a game's session may use: fan boost and hardware tuning.
/// </summary>
public sealed record GameModeGameProfile(
    bool FanBoostAllowed = true,
    bool HardwareTuningAllowed = true);
