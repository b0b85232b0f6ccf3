namespace Sentinel.Core.GameMode;

/// <summary>
/// Décision neutre produite par le pipeline de détection heuristique du jeu.
/// </summary>
public sealed record GameDetectionDecision(bool Accepted, string Reason)
{
    /// <summary>
    /// Accepte la décision avec une explication synthétique.
    /// </summary>
    public static GameDetectionDecision Accept(string reason) => new(true, reason);

    /// <summary>
    /// Rejette la décision avec une explication synthétique.
    /// </summary>
    public static GameDetectionDecision Reject(string reason) => new(false, reason);
}

/// <summary>
/// Suit la stabilité d'un candidat de jeu entre plusieurs observations.
/// </summary>
public sealed class GameDetectionCandidateTracker
{
    private int? _processId;
    private string? _executableName;
    private int _observations;
    private int _misses;

    /// <summary>
    /// Nombre consécutif d'observations du candidat courant.
    /// </summary>
    public int ObservationCount => _observations;

    /// <summary>
    /// Nombre d'observations sans process éligible depuis la dernière stabilisation.
    /// </summary>
    public int MissCount => _misses;

    /// <summary>
    /// Enregistre une observation et retourne l'état de stabilisation associé.
    /// </summary>
    public GameDetectionCandidateState Observe(int processId, string executableName)
    {
        // Both the process id and the executable name must match, so a reused id under another
        // name counts as a new candidate; the name comparison ignores case.
        if (_processId == processId
            && string.Equals(_executableName, executableName, StringComparison.OrdinalIgnoreCase))
        {
            // Any match clears the pending misses, so an absence counts only when the misses come
            // in a row.
            _misses = 0;
            _observations++;

            // La première observation identifie le candidat. La seconde peut provenir
            // d'une situation déjà installée; seule la troisième prouve la transition.
            return _observations < GameDetectionPolicy.RequiredStableObservations
                ? GameDetectionCandidateState.Observing
                : GameDetectionCandidateState.Stabilized;
        }

        // Any other process replaces the current candidate and restarts the count at one, with no
        // carry-over from the previous one.
        _processId = processId;
        _executableName = executableName;
        _observations = 1;
        _misses = 0;
        return GameDetectionCandidateState.NewCandidate;
    }

    /// <summary>
    /// Signale l'absence du candidat courant.
    /// </summary>
    public void Miss()
    {
        // Without a current candidate there is nothing to lose, so a miss is ignored and the
        // counter stays at zero.
        if (_processId is null) return;

        _misses++;
        // The third consecutive miss drops the candidate; two misses still leave it in place, and
        // the next match resumes its observation count.
        if (_misses > GameDetectionPolicy.AllowedTransientMisses) Reset();
    }

    /// <summary>
    /// Réinitialise complètement le candidat observé.
    /// </summary>
    public void Reset()
    {
        _processId = null;
        _executableName = null;
        _observations = 0;
        _misses = 0;
    }
}
