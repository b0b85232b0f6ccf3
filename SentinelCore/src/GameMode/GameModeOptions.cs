using Sentinel.Core.Alerts;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Options de cadence et de notification du Mode Jeu.
/// </summary>
public sealed record GameModeOptions
{
    /// <summary>
    /// Crée des options valides et immuables.
    /// </summary>
    public GameModeOptions(
        TimeSpan normalNonCriticalCollectionInterval,
        TimeSpan gameModeNonCriticalCollectionInterval,
        TimeSpan criticalTemperatureCollectionInterval,
        TimeSpan normalHistoryFlushInterval,
        TimeSpan gameModeHistoryFlushInterval,
        AlertSeverity gameModeMinimumNotificationSeverity)
    {
        // Zero or negative intervals are rejected, since an interval of zero would make every
        // cycle due.
        ValidatePositive(normalNonCriticalCollectionInterval, nameof(normalNonCriticalCollectionInterval));
        ValidatePositive(gameModeNonCriticalCollectionInterval, nameof(gameModeNonCriticalCollectionInterval));
        ValidatePositive(criticalTemperatureCollectionInterval, nameof(criticalTemperatureCollectionInterval));
        ValidatePositive(normalHistoryFlushInterval, nameof(normalHistoryFlushInterval));
        ValidatePositive(gameModeHistoryFlushInterval, nameof(gameModeHistoryFlushInterval));

        // Game Mode may only slow work down: for example normal 2 s with Game Mode 1 s is
        // rejected, while equal values are accepted.
        if (gameModeNonCriticalCollectionInterval < normalNonCriticalCollectionInterval)
            throw new ArgumentException("Le Mode Jeu ne doit pas augmenter la fréquence des collectes non critiques.");
        if (gameModeHistoryFlushInterval < normalHistoryFlushInterval)
            throw new ArgumentException("Le Mode Jeu ne doit pas augmenter la fréquence des écritures d'historique.");

        // With a thermal interval of 2 s, the Game Mode non-critical interval must be at least 2
        // s, so temperature is never sampled less often than the slowed collectors.
        if (criticalTemperatureCollectionInterval > gameModeNonCriticalCollectionInterval)
            throw new ArgumentException(
                "La collecte thermique critique doit rester au moins aussi fréquente que la collecte non critique en Mode Jeu.");

        NormalNonCriticalCollectionInterval = normalNonCriticalCollectionInterval;
        GameModeNonCriticalCollectionInterval = gameModeNonCriticalCollectionInterval;
        CriticalTemperatureCollectionInterval = criticalTemperatureCollectionInterval;
        NormalHistoryFlushInterval = normalHistoryFlushInterval;
        GameModeHistoryFlushInterval = gameModeHistoryFlushInterval;
        GameModeMinimumNotificationSeverity = gameModeMinimumNotificationSeverity;
    }

    /// <summary>
    /// Intervalle minimal normal pour CPU, RAM, réseau et charge du processus.
    /// </summary>
    public TimeSpan NormalNonCriticalCollectionInterval { get; }

    /// <summary>
    /// Intervalle minimal pour CPU, RAM, réseau et charge du processus en Mode Jeu.
    /// </summary>
    public TimeSpan GameModeNonCriticalCollectionInterval { get; }

    /// <summary>
    /// Intervalle minimal pour la température CPU par rapport à sa marge avant TjMax.
    /// </summary>
    public TimeSpan CriticalTemperatureCollectionInterval { get; }

    /// <summary>
    /// Intervalle minimal des écritures historiques hors Mode Jeu.
    /// </summary>
    public TimeSpan NormalHistoryFlushInterval { get; }

    /// <summary>
    /// Intervalle minimal des écritures historiques en Mode Jeu.
    /// </summary>
    public TimeSpan GameModeHistoryFlushInterval { get; }

    /// <summary>
    /// Sévérité minimale de notification appliquée pendant une session de jeu.
    /// </summary>
    public AlertSeverity GameModeMinimumNotificationSeverity { get; }

    private static void ValidatePositive(TimeSpan value, string parameterName)
    {
        // The exception carries only the parameter name, with no message, so callers can tell
        // which interval failed.
        if (value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(parameterName);
    }
}
