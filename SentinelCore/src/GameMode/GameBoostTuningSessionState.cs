/*
 * Records the outcome of one tuning session and of one recovery pass, and derives from each
 * whether hardware is still modified or whether new tuning may start.
 */
namespace Sentinel.Core.GameMode;

public sealed record GameBoostTuningSessionState(
    bool Requested,
    bool Applied,
    string? ProfileId,
    string ProviderName,
    bool RestoreAttempted,
    bool Restored,
    string? Reason,
    string? Error)
{
    public static GameBoostTuningSessionState NotRequested { get; } = new(
        false,
        false,
        null,
        UnsupportedGameBoostTuningProvider.Instance.Name,
        false,
        false,
        "Aucun tuning GameBoost valide n'a ete demande.",
        null);

    /// <summary>
    /// A restore that was attempted but failed (Applied true, Restored false) still reports the
    /// hardware as modified.
    /// </summary>
    public bool IsHardwareCurrentlyModified => Applied && !Restored;
}

public sealed record GameBoostTuningRecoveryResult(
    GameBoostTuningRecoveryStatus Status,
    bool RestoreAttempted,
    bool Restored,
    string? ProfileId,
    string? Reason,
    string? Error = null)
{
    /// <summary>
    /// Only these three statuses permit a new tuning. Every other status blocks it.
    /// </summary>
    public bool AllowsNewTuning => Status is GameBoostTuningRecoveryStatus.NoSnapshot or GameBoostTuningRecoveryStatus.RestoreCompleted or GameBoostTuningRecoveryStatus.SnapshotCleared;
}
