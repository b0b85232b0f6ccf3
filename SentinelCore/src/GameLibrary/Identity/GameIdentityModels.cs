namespace Sentinel.Core.GameLibrary.Identity;

/// <summary>
/// Ordered from no evidence to a user-confirmed mapping; the resolver compares levels with &lt;.
/// </summary>
public enum GameIdentityConfidence
{
    None,
    Low,
    Medium,
    High,
    Confirmed
}

/// <summary>
/// What is known of a running process; every field but the id may be missing.
/// </summary>
public sealed record GameProcessIdentity(
    int ProcessId,
    string? ExecutableName,
    string? ExecutablePath,
    string? ProductName,
    string? FileDescription,
    string? Publisher);

public sealed record GameIdentityCandidate(
    InstalledGame Game,
    GameIdentityConfidence Confidence,
    int Score,
    IReadOnlyList<string> Reasons,
    string? RecognizedExecutable);

/// <summary>
/// MatchedGame is null when nothing matched or when the best candidates tie (Ambiguous).
/// </summary>
public sealed record GameIdentityMatch(
    InstalledGame? MatchedGame,
    GameIdentityConfidence Confidence,
    IReadOnlyList<string> MatchReasons,
    string? Provider,
    string? RecognizedExecutable,
    bool Ambiguous,
    IReadOnlyList<GameIdentityCandidate> Candidates,
    IReadOnlyList<string> InvalidMappings);
