using Sentinel.Core.Alerts;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Applique les règles de cadence et de notification du Mode Jeu.
/// </summary>
public sealed class GameModeManager
{
    private readonly GameModeOptions _options;
    private readonly IGameModeSystemOptimizer _systemOptimizer;
    private readonly object _sync = new();
    private bool _isEnabled;
    private DateTime? _enabledAtUtc;
    private GameModeSystemOptimizationState _systemOptimization = GameModeSystemOptimizationState.Normal;

    public GameModeManager(GameModeOptions options) : this(options, NoOpGameModeSystemOptimizer.Instance) { }

    public GameModeManager(GameModeOptions options, IGameModeSystemOptimizer systemOptimizer)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _systemOptimizer = systemOptimizer ?? throw new ArgumentNullException(nameof(systemOptimizer));
    }

    /// <summary>
    /// Émis uniquement lorsque l'état du Mode Jeu change réellement.
    /// </summary>
    public event EventHandler<GameModePolicyChangedEventArgs>? PolicyChanged;

    /// <summary>
    /// Retourne la politique active après relecture défensive des optimisations système.
    /// </summary>
    public GameModePolicy GetPolicy()
    {
        lock (_sync)
        {
            // The optimizer's state is read again on every call, so a change made outside this
            // manager appears in the next policy.
            _systemOptimization = _systemOptimizer.ReadState();
            return CreatePolicy();
        }
    }

    /// <summary>
    /// Active ou désactive le Mode Jeu sans dépendre du service d'alertes.
    /// </summary>
    public GameModePolicy SetEnabled(bool enabled)
    {
        GameModePolicy policy;
        bool changed;
        lock (_sync)
        {
            // Only a real state transition calls the optimizer and resets the timestamp; repeating
            // the current state returns the policy without side effects.
            changed = _isEnabled != enabled;
            if (changed)
            {
                _systemOptimization = enabled ? _systemOptimizer.Enable() : _systemOptimizer.Disable();
                _isEnabled = enabled;
                _enabledAtUtc = enabled ? DateTime.UtcNow : null;
            }
            policy = CreatePolicy();
        }

        // The event is raised outside the lock so that subscribers calling back into the manager
        // cannot deadlock on it.
        if (changed) PolicyChanged?.Invoke(this, new GameModePolicyChangedEventArgs(policy));
        return policy;
    }

    /// <summary>
    /// Détermine si une alerte doit déclencher une notification Windows.
    /// </summary>
    /// <param name="severity">Sévérité de l'alerte évaluée.</param>
    /// <returns><see langword="true"/> si la notification doit être tentée.</returns>
    public bool ShouldSendNotification(AlertSeverity severity) =>
        severity >= GetPolicy().MinimumNotificationSeverity;

    /// <summary>
    /// Indique si les collecteurs non critiques peuvent s'exécuter au prochain cycle.
    /// </summary>
    /// <param name="lastCollectionUtc">Horodatage UTC de la dernière collecte non critique.</param>
    /// <param name="nowUtc">Horodatage UTC courant.</param>
    /// <returns><see langword="true"/> si l'intervalle configuré est écoulé.</returns>
    public bool ShouldCollectNonCritical(DateTime lastCollectionUtc, DateTime nowUtc) =>
        IsDue(lastCollectionUtc, nowUtc, GetPolicy().NonCriticalCollectionInterval);

    /// <summary>
    /// Indique si la température CPU due au TjMax doit être collectée au prochain cycle.
    /// </summary>
    public bool ShouldCollectCriticalTemperature(DateTime lastCollectionUtc, DateTime nowUtc) =>
        IsDue(lastCollectionUtc, nowUtc, _options.CriticalTemperatureCollectionInterval);

    /// <summary>
    /// Indique si la file pendante de l'historique doit être écrite au prochain cycle.
    /// </summary>
    /// <param name="lastFlushUtc">Horodatage UTC du dernier enregistrement.</param>
    /// <param name="nowUtc">Horodatage UTC courant.</param>
    /// <returns><see langword="true"/> si l'intervalle configuré est écoulé.</returns>
    public bool ShouldFlushHistory(DateTime lastFlushUtc, DateTime nowUtc) =>
        IsDue(lastFlushUtc, nowUtc, GetPolicy().HistoryFlushInterval);

    private GameModePolicy CreatePolicy()
    {
        // Outside Game Mode every severity from Info upward is notified; during a session only the
        // configured minimum and above pass.
        return new GameModePolicy(
                IsEnabled: _isEnabled,
                EnabledAtUtc: _enabledAtUtc,
                NonCriticalCollectionInterval: _isEnabled
                    ? _options.GameModeNonCriticalCollectionInterval
                    : _options.NormalNonCriticalCollectionInterval,
                CriticalTemperatureCollectionInterval: _options.CriticalTemperatureCollectionInterval,
                HistoryFlushInterval: _isEnabled
                    ? _options.GameModeHistoryFlushInterval
                    : _options.NormalHistoryFlushInterval,
                ResourceSafetyAutomaticNotificationsEnabled: !_isEnabled,
                ManualRefreshAvailable: _isEnabled,
                MinimumNotificationSeverity: _isEnabled
                    ? _options.GameModeMinimumNotificationSeverity
                    : AlertSeverity.Info,
                PreservesStorageSmartMonitoring: true,
                PreservesWindowsUpdateActiveMonitoring: true)
        {
            SystemOptimizationApplied = _systemOptimization.IsApplied,
            PowerPlanOptimized = _systemOptimization.PowerPlanOptimized,
            ServicePriorityOptimized = _systemOptimization.ServicePriorityOptimized,
            PreviousPowerPlan = _systemOptimization.PreviousPowerPlan,
            ActivePowerPlan = _systemOptimization.ActivePowerPlan,
            SystemOptimizationMessage = _systemOptimization.Message
        };
    }

    private static bool IsDue(DateTime lastUtc, DateTime nowUtc, TimeSpan interval)
    {
        // Si l'horloge recule, on réinitialise le cycle pour éviter un arrêt permanent.
        if (nowUtc < lastUtc) return true;
        // Example: an interval of 5 s with last at 10:00:00 is due from 10:00:05 on, because the
        // bound is inclusive.
        return nowUtc - lastUtc >= interval;
    }
}
