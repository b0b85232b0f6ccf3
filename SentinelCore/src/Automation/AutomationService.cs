namespace Sentinel.Core.Automation;

/// <summary>
/// La couche entre le moteur pur d'<see cref="AutomationEngine"/> et les dépôts de
/// Sentinel : persistance des règles, imposition du profil de ventilateurs, chemin des
/// messages. Tout y passe par des dépendances injectées — testable sans Windows.
/// </summary>
/// <remarks>
/// Sans Pro, le service ne touche pas les ventilateurs et retire ce qu'il avait imposé ;
/// seules la désactivation et la suppression de règles restent permises.
/// </remarks>
public sealed class AutomationService
{
    private readonly AutomationRuleStore _store;
    private readonly Func<bool> _proAllowed;
    private readonly Func<IReadOnlyCollection<Guid>?> _profileIds;
    private readonly Func<Guid?, bool> _setFanProfile;
    private readonly Func<bool> _fanCustomModeActive;
    private readonly Func<AutomationRule, AutomationAction, bool> _sendAlert;
    private readonly Action<string> _log;
    private readonly object _sync = new();
    private readonly AutomationEngine _engine = new();

    private AutomationRuleSet? _rules;
    private IReadOnlyList<AutomationRuleStatus> _statuses = Array.Empty<AutomationRuleStatus>();
    private Guid? _appliedFanProfile;

    public AutomationService(
        AutomationRuleStore store,
        Func<bool> proAllowed,
        Func<IReadOnlyCollection<Guid>?> profileIds,
        Func<Guid?, bool> setFanProfile,
        Func<bool> fanCustomModeActive,
        Func<AutomationRule, AutomationAction, bool> sendAlert,
        Action<string>? log = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _proAllowed = proAllowed ?? throw new ArgumentNullException(nameof(proAllowed));
        _profileIds = profileIds ?? throw new ArgumentNullException(nameof(profileIds));
        _setFanProfile = setFanProfile ?? throw new ArgumentNullException(nameof(setFanProfile));
        _fanCustomModeActive = fanCustomModeActive ?? throw new ArgumentNullException(nameof(fanCustomModeActive));
        _sendAlert = sendAlert ?? throw new ArgumentNullException(nameof(sendAlert));
        _log = log ?? (_ => { });
    }

    public AutomationState GetState()
    {
        lock (_sync)
        {
            return BuildState();
        }
    }

    /// <summary>
    /// Valide, persiste, puis applique au moteur. Le refus est porté par la raison de
    /// <see cref="AutomationSetResult"/>, l'état à jour revient aussi dans ce cas.
    /// </summary>
    public AutomationSetResult SetRules(AutomationRuleSet? requested)
    {
        lock (_sync)
        {
            AutomationRuleSet current = LoadRules();
            // Validation runs before the Pro check, so an invalid set is refused with the
            // normalizer's reason even without Pro.
            if (!AutomationRules.TryNormalize(requested, null,
                    out AutomationRuleSet normalized, out string? error))
            {
                return new AutomationSetResult(false, error, BuildState());
            }

            // Sans Pro : seul un arrêt ou une suppression est toléré. Tout le reste — changer une
            // règle, en ajouter une, allumer une règle déjà là — est du Pro.
            if (!_proAllowed() && !IsOnlyTurningOffOrRemoving(current, normalized))
            {
                return new AutomationSetResult(false, "pro_required", BuildState());
            }

            IReadOnlyCollection<Guid>? profileIds = _profileIds();
            // When the profile list is unavailable (null), this check is skipped.
            if (profileIds is not null && !ProfilesExistOrWereAlreadyThere(normalized, current, profileIds))
            {
                return new AutomationSetResult(false, "profile-missing", BuildState());
            }

            // Saved before any in-memory change, so on failure the cached rules and engine state
            // stay as they were.
            if (!_store.Save(normalized, out string? saveError))
            {
                _log("Regles d'automatisation : enregistrement impossible (" + saveError + ")");
                return new AutomationSetResult(false, "save_failed", BuildState());
            }

            // Une règle absente de l'ensemble normalisé est une règle supprimée ; une règle
            // modifiée repart sans ancien latch.
            Dictionary<Guid, AutomationRule> previousById = current.Rules.ToDictionary(rule => rule.Id);
            foreach (AutomationRule rule in normalized.Rules)
            {
                if (!previousById.TryGetValue(rule.Id, out AutomationRule? previous) || !SameRule(previous, rule))
                {
                    // Forget drops a rule's latched state, while unchanged rules keep theirs.
                    _engine.Forget(rule.Id);
                }
            }

            foreach (Guid removedId in previousById.Keys
                         .Where(id => normalized.Rules.All(rule => rule.Id != id)))
            {
                _engine.Forget(removedId);
            }

            _rules = normalized;
            return new AutomationSetResult(true, null, BuildState());
        }
    }

    /// <summary>
    /// Passage périodique : évalue, (ré)impose le profil de ventilateurs qui s'applique,
    /// publie l'état lisible, puis envoie les messages — hors du verrou.
    /// </summary>
    public void Tick(AutomationInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var firings = new List<AutomationFiring>();
        lock (_sync)
        {
            // Without Pro nothing is evaluated and no message is sent. Statuses are cleared so the
            // state shows no rule outcome.
            if (!_proAllowed())
            {
                ReleaseFanProfile();
                // The engine reset drops latched state, so regaining Pro starts every rule cold.
                _engine.Reset();
                _statuses = Array.Empty<AutomationRuleStatus>();
                return;
            }

            AutomationRuleSet rules = LoadRules();
            AutomationOutput output = _engine.Evaluate(rules, inputs);

            IReadOnlyCollection<Guid>? profileIds = _profileIds();
            Guid? prescribed = output.FanProfileId;
            // With no profile list (null), any prescribed profile counts as existing. With no
            // prescription, toApply is null.
            bool profileExists = prescribed is Guid id
                && (profileIds is null || profileIds.Contains(id));
            Guid? toApply = profileExists ? prescribed : null;

            if (toApply != _appliedFanProfile)
            {
                // Comparé à ce qui est posé et retenté à chaque passage jusqu'à réussite.
                // Le journal change d'état (imposé / retiré), pas à chaque retry.
                if (_setFanProfile(toApply) || toApply is null)
                {
                    _appliedFanProfile = toApply;
                    _log(toApply is null
                        ? "Regles d'automatisation : profil de ventilateurs impose retire"
                        : "Regles d'automatisation : profil de ventilateurs impose");
                }
            }

            // Hors mode personnalisé, le profil imposé ne fait rien : l'état le dit.
            bool customActive = toApply is not null && _fanCustomModeActive();
            Dictionary<Guid, AutomationRule> rulesById = rules.Rules.ToDictionary(rule => rule.Id);
            _statuses = output.Statuses
                .Select(status => status with
                {
                    FanEffect = FanEffectOf(status, rulesById, output, profileExists, customActive),
                })
                .ToArray();
            firings.AddRange(output.Firings);
        }

        // Sent after the lock is released, so a slow sender does not block SetRules or GetState.
        // Each send is isolated so one failure does not skip the rest.
        foreach (AutomationFiring firing in firings)
        {
            try
            {
                _sendAlert(firing.Rule, firing.Action);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log("Regles d'automatisation : message ignore (" + ex.GetType().Name + ")");
            }
        }
    }

    /// <summary>Retire le profil imposé et remet le moteur à froid quand le service s'arrête.</summary>
    public void Release()
    {
        lock (_sync)
        {
            ReleaseFanProfile();
            _engine.Reset();
        }
    }

    /// <summary>
    /// L'effet d'une règle sur les ventilateurs, pour l'affichage. <c>null</c> pour une
    /// règle inactive ou qui ne pose pas de profil.
    /// </summary>
    private static string? FanEffectOf(AutomationRuleStatus status,
        IReadOnlyDictionary<Guid, AutomationRule> rules, AutomationOutput output,
        bool profileExists, bool customActive)
    {
        // Checks run in order: inactive or no UseFanProfile action, overridden, missing profile,
        // then custom mode.
        if (status.State != AutomationRuleState.Active
            || !rules.TryGetValue(status.RuleId, out AutomationRule? rule)
            || rule.Actions.All(action => action.Kind != AutomationActionKind.UseFanProfile))
        {
            return null;
        }

        // Another rule's profile won this pass.
        if (output.FanProfileRuleId != status.RuleId)
        {
            return "overridden";
        }

        if (!profileExists)
        {
            return "profile-missing";
        }

        return customActive ? "applied" : "mode-inactive";
    }

    private void ReleaseFanProfile()
    {
        // Nothing imposed, so the setter is not called.
        if (_appliedFanProfile is null)
        {
            return;
        }

        // The return value is ignored: the profile counts as released either way.
        _setFanProfile(null);
        _appliedFanProfile = null;
    }

    /// <summary>
    /// Loaded once and cached, an empty set included. Afterwards only SetRules replaces it, so
    /// edits made to the file on disk are not picked up.
    /// </summary>
    private AutomationRuleSet LoadRules() => _rules ??= _store.Load();

    private AutomationState BuildState()
        => new(_proAllowed(), LoadRules(), _statuses, _fanCustomModeActive());

    private static bool ProfilesExistOrWereAlreadyThere(AutomationRuleSet requested, AutomationRuleSet current,
        IReadOnlyCollection<Guid> known)
    {
        Dictionary<Guid, AutomationRule> previousById = current.Rules.ToDictionary(rule => rule.Id);
        foreach (AutomationRule rule in requested.Rules)
        {
            foreach (AutomationAction action in rule.Actions.Where(
                         action => action.Kind == AutomationActionKind.UseFanProfile))
            {
                // Actions with no ProfileId, or with a known one, pass.
                if (action.ProfileId is not Guid profile || known.Contains(profile))
                {
                    continue;
                }

                // Déjà référencé par la même règle avant cet enregistrement : un profil
                // disparu depuis n'empêche pas d'enregistrer la règle.
                if (!(previousById.TryGetValue(rule.Id, out AutomationRule? previous)
                      && previous.Actions.Any(candidate => candidate.Kind == AutomationActionKind.UseFanProfile
                          && candidate.ProfileId == profile)))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool IsOnlyTurningOffOrRemoving(AutomationRuleSet current, AutomationRuleSet requested)
    {
        // ToDictionary throws on a duplicate Id, so this relies on each set holding unique Ids.
        Dictionary<Guid, AutomationRule> previousById = current.Rules.ToDictionary(rule => rule.Id);
        foreach (AutomationRule rule in requested.Rules)
        {
            if (!previousById.TryGetValue(rule.Id, out AutomationRule? previous))
            {
                // A rule unknown before is an addition.
                return false;
            }

            if (rule.Enabled && !previous.Enabled)
            {
                return false;
            }

            // Apart from Enabled, everything must match. Example: an enabled rule sent back
            // disabled and otherwise unchanged passes, while renaming it fails.
            if (!SameRule(previous with { Enabled = rule.Enabled }, rule))
            {
                return false;
            }
        }

        // An empty request, removing every rule, passes.
        return true;
    }

    private static bool SameRule(AutomationRule left, AutomationRule right)
        => left.Id == right.Id && left.Name == right.Name && left.Enabled == right.Enabled
            && left.Conditions.SequenceEqual(right.Conditions) && left.Actions.SequenceEqual(right.Actions);
}
