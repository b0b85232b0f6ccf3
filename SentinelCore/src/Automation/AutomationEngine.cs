/*
 * Evaluates a set of automation rules on each call and keeps per-rule state between calls. That
 * state makes alerts fire only when a rule becomes met, makes a metric condition wait out a hold
 * time before it counts as met, and keeps it met for ReleaseSeconds after it stops crossing.
 * Evaluate first drops state for rules no longer in the set, then checks each enabled rule's
 * conditions through IsMet, which sends metric conditions to IsMetricMet's hold-and-release logic.
 * Among met rules, the first in list order that names a fan profile decides the profile. Reset and
 * Forget clear the shared state between calls.
 */
namespace Sentinel.Core.Automation;

/// <summary>
/// Pure rule evaluator. All time values come from <see cref="AutomationInputs.LocalNow"/>;
/// the engine reads neither the clock nor the file system.
/// </summary>
public sealed class AutomationEngine
{
    /// <summary>How long a met metric condition stays met after its threshold is no longer crossed.</summary>
    public const int ReleaseSeconds = 30;

    /// <summary>
    /// Debounce state of one metric condition: Met is the reported result, Since is when crossing
    /// began while not met, and ReleaseSince is when crossing stopped while met.
    /// </summary>
    private sealed class MetricState
    {
        public bool Met;
        public DateTime? Since;
        public DateTime? ReleaseSince;
    }

    /// <summary>
    /// Keyed by rule id and the condition's position in the rule's list, so inserting or reordering
    /// conditions shifts which state belongs to which condition.
    /// </summary>
    private readonly Dictionary<(Guid RuleId, int Index), MetricState> _metrics = new();
    /// <summary>
    /// Rules that were met on the previous evaluation; membership decides whether alerts fire
    /// again.
    /// </summary>
    private readonly HashSet<Guid> _active = new();

    /// <summary>Forgets all rule states; the next tick starts fresh.</summary>
    public void Reset()
    {
        _metrics.Clear();
        _active.Clear();
    }

    /// <summary>Removes the state of a deleted rule.</summary>
    public void Forget(Guid ruleId)
    {
        _active.Remove(ruleId);
        // Keys are copied with ToArray first because the dictionary cannot be changed while its
        // key collection is being enumerated.
        foreach ((Guid Id, int Index) key in _metrics.Keys.Where(key => key.RuleId == ruleId).ToArray())
        {
            _metrics.Remove(key);
        }
    }

    /// <summary>Evaluates all rules once and returns the fans' decision plus the enriched alerts.</summary>
    public AutomationOutput Evaluate(AutomationRuleSet rules, AutomationInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(inputs);

        var statuses = new List<AutomationRuleStatus>();
        var firings = new List<AutomationFiring>();
        Guid? active = null;
        Guid? source = null;

        // Rules missing from the set lose their active flag and metric states, so a rule re-added
        // later with the same id starts unmet and fires its alerts again.
        var present = new HashSet<Guid>(rules.Rules.Select(rule => rule.Id));
        foreach (Guid id in _active.Where(id => !present.Contains(id)).ToArray())
        {
            _active.Remove(id);
        }

        foreach ((Guid Id, int Index) key in _metrics.Keys.Where(key => !present.Contains(key.RuleId)).ToArray())
        {
            _metrics.Remove(key);
        }

        foreach (AutomationRule rule in rules.Rules)
        {
            // A disabled rule's state is wiped, so after re-enabling, its metric hold times must
            // elapse again; its status reports every condition as false.
            if (!rule.Enabled)
            {
                _active.Remove(rule.Id);
                foreach ((Guid Id, int Index) key in _metrics.Keys.Where(key => key.RuleId == rule.Id).ToArray())
                {
                    _metrics.Remove(key);
                }

                statuses.Add(new AutomationRuleStatus(rule.Id, AutomationRuleState.Disabled,
                    rule.Conditions.Select(_ => false).ToArray(), null));
                continue;
            }

            // Every condition is evaluated without short-circuiting, so each metric condition's
            // timers advance on every tick even when an earlier condition already fails.
            var conditions = new bool[rule.Conditions.Count];
            for (int index = 0; index < conditions.Length; index++)
            {
                conditions[index] = IsMet(rule.Id, index, rule.Conditions[index], inputs);
            }

            // An empty condition list makes All return true, so a rule with no conditions counts
            // as met.
            bool rulesMet = conditions.All(value => value);
            if (rulesMet)
            {
                // Add returns true only if the rule was not met last time, so SendAlert actions
                // fire once per transition into the met state and not on later met ticks.
                if (_active.Add(rule.Id))
                {
                    foreach (AutomationAction action in rule.Actions)
                    {
                        if (action.Kind == AutomationActionKind.SendAlert)
                        {
                            firings.Add(new AutomationFiring(rule, action));
                        }
                    }
                }

                // The first met rule in list order whose first UseFanProfile action carries a
                // profile id wins; later met rules still fire alerts but cannot override it, and a
                // met rule without a profile id leaves the choice open.
                if (active is null)
                {
                    AutomationAction? fanAction = rule.Actions
                        .FirstOrDefault(action => action.Kind == AutomationActionKind.UseFanProfile);
                    if (fanAction?.ProfileId is { } profileId)
                    {
                        active = profileId;
                        source = rule.Id;
                    }
                }
            }
            else
            {
                _active.Remove(rule.Id);
            }

            statuses.Add(new AutomationRuleStatus(rule.Id,
                rulesMet ? AutomationRuleState.Met : AutomationRuleState.NotMet, conditions, null));
        }

        return new AutomationOutput(active, source, firings, statuses);
    }

    private bool IsMet(Guid ruleId, int index, AutomationCondition condition, AutomationInputs inputs)
    {
        switch (condition.Kind)
        {
            case AutomationConditionKind.Metric:
                return IsMetricMet(ruleId, index, condition, inputs);
            case AutomationConditionKind.GameRunning:
                // With no game detected, no GameRunning condition is met, not even one with a
                // blank name.
                if (inputs.GameExecutable is null)
                {
                    return false;
                }

                string expectedGame = AutomationRules.NormalizeProgramName(condition.Name);
                // A blank normalized name matches any game, so such a condition is met whenever
                // GameExecutable is non-null.
                return expectedGame.Length == 0 ||
                    AutomationRules.NormalizeProgramName(inputs.GameExecutable) == expectedGame;
            case AutomationConditionKind.ProcessRunning:
                string expected = AutomationRules.NormalizeProgramName(condition.Name);
                // Unlike GameRunning, a blank name never matches; ProcessNames must hold names in
                // the same normalized form for Contains to find them.
                return expected.Length > 0 && inputs.ProcessNames.Contains(expected);
            case AutomationConditionKind.TimeWindow:
                // Minutes since local midnight, e.g. 22:30 gives 1350.
                int now = inputs.LocalNow.Hour * 60 + inputs.LocalNow.Minute;
                // If FromMinute < ToMinute the window is [From, To); otherwise it wraps midnight,
                // e.g. From 1320 To 360 is met at 1350 and at 300. Equal bounds take the wrapping
                // branch and are met all day.
                return condition.FromMinute < condition.ToMinute
                    ? now >= condition.FromMinute && now < condition.ToMinute
                    : now >= condition.FromMinute || now < condition.ToMinute;
            default:
                return false;
        }
    }

    private bool IsMetricMet(Guid ruleId, int index, AutomationCondition condition, AutomationInputs inputs)
    {
        double? value = condition.Metric switch
        {
            AutomationMetric.CpuTemperature => inputs.CpuTemperatureC,
            AutomationMetric.GpuTemperature => inputs.GpuTemperatureC,
            AutomationMetric.CpuLoad => inputs.CpuLoadPercent,
            AutomationMetric.GpuLoad => inputs.GpuLoadPercent,
            AutomationMetric.MemoryLoad => inputs.MemoryLoadPercent,
            _ => null,
        };
        // A missing, NaN or infinite reading never counts as crossed, and a value equal to the
        // threshold crosses in neither direction.
        bool crossed = value is { } metricValue && double.IsFinite(metricValue) &&
            (condition.Comparison == AutomationComparison.Above
                ? metricValue > condition.Threshold
                : metricValue < condition.Threshold);

        // State is created lazily on a metric condition's first evaluation.
        if (!_metrics.TryGetValue((ruleId, index), out MetricState? state))
        {
            state = new MetricState();
            _metrics[(ruleId, index)] = state;
        }

        DateTime now = inputs.LocalNow;
        // Hold trace with HoldSeconds 10: crossing first seen at 12:00:00 sets Since, and at
        // 12:00:10 the elapsed 10 s is enough, so Met turns true. One non-crossed tick before then
        // clears Since and restarts the hold. HoldSeconds of 0 or less makes the condition met on
        // the first crossed tick.
        if (!state.Met)
        {
            if (!crossed)
            {
                state.Since = null;
                return false;
            }

            state.Since ??= now;
            if ((now - state.Since.Value).TotalSeconds >= condition.HoldSeconds)
            {
                state.Met = true;
                state.ReleaseSince = null;
            }

            return state.Met;
        }

        // While met, any crossed reading cancels a pending release.
        if (crossed)
        {
            state.ReleaseSince = null;
            return true;
        }

        // Release trace: crossing stops at 12:05:00, and Met stays true until a non-crossed tick
        // at 12:05:30 or later. Since is then cleared, so the next crossing starts a fresh hold.
        state.ReleaseSince ??= now;
        if ((now - state.ReleaseSince.Value).TotalSeconds >= ReleaseSeconds)
        {
            state.Met = false;
            state.Since = null;
            state.ReleaseSince = null;
        }

        return state.Met;
    }
}
