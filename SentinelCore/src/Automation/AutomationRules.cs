/*
 * Validates an untrusted automation rule set and rebuilds it in a canonical form, reporting the
 * first problem as a short error code. The records at the top carry a rule set's evaluation
 * results and UI state. TryNormalize walks the rules in order and passes each condition and action
 * to its own helper. Those helpers copy over only the fields that matter for their kind. The
 * normalized output contains only new objects, and it is assigned only if every rule passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sentinel.Core.Automation;

/// <summary>Stav jednoho pravidla po vyhodnocení: které podmínky platí a jaký má vliv na ventilátory.</summary>
public sealed record AutomationRuleStatus(
    Guid RuleId,
    AutomationRuleState State,
    IReadOnlyList<bool> ConditionsMet,
    string? FanEffect);

/// <summary>Jedna spuštěná akce daného pravidla.</summary>
public sealed record AutomationFiring(
    AutomationRule Rule,
    AutomationAction Action);

/// <summary>Výsledek jednoho kola vyhodnocení pravidel.</summary>
public sealed record AutomationOutput(
    Guid? FanProfileId,
    Guid? FanProfileRuleId,
    IReadOnlyList<AutomationFiring> Firings,
    IReadOnlyList<AutomationRuleStatus> Statuses);

/// <summary>Celkový stav automatizace pro UI.</summary>
public sealed record AutomationState(
    bool ProAllowed,
    AutomationRuleSet Rules,
    IReadOnlyList<AutomationRuleStatus> Statuses,
    bool FanCustomModeActive);

/// <summary>Výsledek uložení sady pravidel.</summary>
public sealed record AutomationSetResult(
    bool Ok,
    string? ErrorCode,
    AutomationState State);

/// <summary>
/// Limity a normalizace sady pravidel. Každá sada musí projít
/// <see cref="TryNormalize"/>, než se dostane do engine.
/// </summary>
public static class AutomationRules
{
    /// <summary>
    /// Upper bounds enforced by TryNormalize and its helpers; hold time is in seconds, so 3600
    /// allows at most one hour.
    /// </summary>
    public const int MaxRules = 20;
    public const int MaxNameLength = 40;
    public const int MaxConditions = 5;
    public const int MaxActions = 3;
    public const int MaxMessageLength = 200;
    public const int MaxProgramNameLength = 120;
    public const int MaxHoldSeconds = 3600;

    /// <summary>
    /// Time windows count minutes since midnight, so the valid range is 0 to 23*60+59 = 1439.
    /// </summary>
    private const int LastMinuteOfDay = 1439;

    /// <summary>
    /// A program name containing any of these characters is rejected by IsProgramNameValid.
    /// </summary>
    private static readonly char[] InvalidProgramNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>Název programu malými písmeny, bez mezer na okrajích a bez přípony ".exe".</summary>
    public static string NormalizeProgramName(string? name)
    {
        // Null becomes empty; for example " Game.EXE " trims and lowercases to "game.exe" before
        // the suffix check.
        var normalized = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (!normalized.EndsWith(".exe", StringComparison.Ordinal))
        {
            return normalized;
        }

        // Strips exactly four characters and trims again, so "my game .exe" becomes "my game";
        // only one suffix is removed, so "a.exe.exe" becomes "a.exe".
        return normalized.Substring(0, normalized.Length - 4).TrimEnd();
    }

    /// <summary>
    /// Returns false with the first error code met and leaves normalized as
    /// AutomationRuleSet.Empty. A null knownProfileIds skips the check that fan profiles exist. An
    /// empty rule list passes and yields an empty set.
    /// </summary>
    public static bool TryNormalize(
        AutomationRuleSet? set,
        IReadOnlyCollection<Guid>? knownProfileIds,
        out AutomationRuleSet normalized,
        out string? errorCode)
    {
        normalized = AutomationRuleSet.Empty;
        errorCode = null;

        // A null set and a null rule list both report the same code as too many rules.
        if (set?.Rules is null)
        {
            return Fail("rules-count", out errorCode);
        }

        if (set.Rules.Count > MaxRules)
        {
            return Fail("rules-count", out errorCode);
        }

        var rules = new List<AutomationRule>();
        var seenIds = new HashSet<Guid>();

        foreach (var rule in set.Rules)
        {
            // Ids must be non-empty and unique within the set; HashSet.Add returns false on a
            // repeat, which rejects the second occurrence.
            if (rule is null || rule.Id == Guid.Empty || !seenIds.Add(rule.Id))
            {
                return Fail("rule-id", out errorCode);
            }

            // The name is trimmed before the length check, and the trimmed form is what gets
            // stored.
            var name = (rule.Name ?? string.Empty).Trim();
            if (name.Length is 0 or > MaxNameLength || name.Any(char.IsControl))
            {
                return Fail("rule-name", out errorCode);
            }

            if (rule.Conditions is null || rule.Conditions.Count is 0 or > MaxConditions)
            {
                return Fail("conditions-count", out errorCode);
            }

            var conditions = new List<AutomationCondition>();
            foreach (var condition in rule.Conditions)
            {
                // The helper has already set errorCode, so the failure is returned without
                // overwriting it.
                if (!TryNormalizeCondition(condition, out var cleanCondition, out errorCode))
                {
                    return false;
                }

                conditions.Add(cleanCondition!);
            }

            if (rule.Actions is null || rule.Actions.Count is 0 or > MaxActions)
            {
                return Fail("actions-count", out errorCode);
            }

            var actions = new List<AutomationAction>();
            foreach (var action in rule.Actions)
            {
                if (!TryNormalizeAction(action, knownProfileIds, out var cleanAction, out errorCode))
                {
                    return false;
                }

                // Each action kind may appear at most once per rule, independent of the MaxActions
                // count.
                if (actions.Any(existing => existing.Kind == cleanAction!.Kind))
                {
                    return Fail("action-duplicate", out errorCode);
                }

                actions.Add(cleanAction!);
            }

            // Enabled is copied unchanged; conditions and actions are copied into new arrays, so
            // the result shares no lists with the input.
            rules.Add(new AutomationRule(rule.Id, name, rule.Enabled, conditions.ToArray(), actions.ToArray()));
        }

        normalized = new AutomationRuleSet(rules.ToArray());
        return true;
    }

    private static bool TryNormalizeCondition(
        AutomationCondition? condition,
        out AutomationCondition? clean,
        out string? errorCode)
    {
        clean = null;
        errorCode = null;

        if (condition is null)
        {
            return Fail("condition-kind", out errorCode);
        }

        switch (condition.Kind)
        {
            case AutomationConditionKind.Metric:
            {
                if (!Enum.IsDefined(condition.Metric))
                {
                    return Fail("metric", out errorCode);
                }

                if (!Enum.IsDefined(condition.Comparison))
                {
                    return Fail("comparison", out errorCode);
                }

                // Temperatures must lie in 20–110 and other metrics in 1–100, both inclusive.
                var isTemperature = condition.Metric is AutomationMetric.CpuTemperature or AutomationMetric.GpuTemperature;
                var min = isTemperature ? 20d : 1d;
                var max = isTemperature ? 110d : 100d;

                // NaN and infinities fail double.IsFinite; the range check runs on the raw value
                // before rounding.
                if (!double.IsFinite(condition.Threshold) || condition.Threshold < min || condition.Threshold > max)
                {
                    return Fail("threshold", out errorCode);
                }

                // Zero is allowed and is the lower bound of the 0–3600 range.
                if (condition.HoldSeconds < 0 || condition.HoldSeconds > MaxHoldSeconds)
                {
                    return Fail("hold", out errorCode);
                }

                // The threshold is kept to one decimal, for example 72.34 becomes 72.3; fields
                // that do not apply to metric conditions are reset to null and zero.
                clean = new AutomationCondition(
                    AutomationConditionKind.Metric,
                    condition.Metric,
                    condition.Comparison,
                    Math.Round(condition.Threshold, 1),
                    condition.HoldSeconds,
                    null,
                    0,
                    0);
                return true;
            }

            case AutomationConditionKind.GameRunning:
            {
                // This kind accepts an empty name after normalization, while ProcessRunning below
                // does not.
                var name = NormalizeProgramName(condition.Name);
                if (!IsProgramNameValid(name, allowEmpty: true))
                {
                    return Fail("program-name", out errorCode);
                }

                // Metric, comparison, threshold and hold are reset to fixed values, so only the
                // program name carries meaning for this kind.
                clean = new AutomationCondition(
                    AutomationConditionKind.GameRunning,
                    AutomationMetric.CpuTemperature,
                    AutomationComparison.Above,
                    0d,
                    0,
                    name,
                    0,
                    0);
                return true;
            }

            case AutomationConditionKind.ProcessRunning:
            {
                var name = NormalizeProgramName(condition.Name);
                if (!IsProgramNameValid(name, allowEmpty: false))
                {
                    return Fail("program-name", out errorCode);
                }

                clean = new AutomationCondition(
                    AutomationConditionKind.ProcessRunning,
                    AutomationMetric.CpuTemperature,
                    AutomationComparison.Above,
                    0d,
                    0,
                    name,
                    0,
                    0);
                return true;
            }

            case AutomationConditionKind.TimeWindow:
            {
                // Both ends must fall within 0–1439 and must differ; a start later than the end,
                // such as 1320 to 360, passes validation.
                if (condition.FromMinute is < 0 or > LastMinuteOfDay
                    || condition.ToMinute is < 0 or > LastMinuteOfDay
                    || condition.FromMinute == condition.ToMinute)
                {
                    return Fail("time-window", out errorCode);
                }

                // Only the two minute values are kept from the input; every other field is reset.
                clean = new AutomationCondition(
                    AutomationConditionKind.TimeWindow,
                    AutomationMetric.CpuTemperature,
                    AutomationComparison.Above,
                    0d,
                    0,
                    null,
                    condition.FromMinute,
                    condition.ToMinute);
                return true;
            }

            default:
                return Fail("condition-kind", out errorCode);
        }
    }

    private static bool TryNormalizeAction(
        AutomationAction? action,
        IReadOnlyCollection<Guid>? knownProfileIds,
        out AutomationAction? clean,
        out string? errorCode)
    {
        clean = null;
        errorCode = null;

        if (action is null)
        {
            return Fail("action-kind", out errorCode);
        }

        switch (action.Kind)
        {
            case AutomationActionKind.UseFanProfile:
            {
                // Fails if the profile id is null or Guid.Empty, or is missing from
                // knownProfileIds when that list is given.
                if (action.ProfileId is not { } profileId
                    || profileId == Guid.Empty
                    || (knownProfileIds is not null && !knownProfileIds.Contains(profileId)))
                {
                    return Fail("profile-missing", out errorCode);
                }

                clean = new AutomationAction(AutomationActionKind.UseFanProfile, profileId, null);
                return true;
            }

            case AutomationActionKind.SendAlert:
            {
                // An empty or whitespace-only message is accepted as an empty string; control
                // characters also report "message-too-long".
                var message = (action.Message ?? string.Empty).Trim();
                if (message.Length > MaxMessageLength || message.Any(char.IsControl))
                {
                    return Fail("message-too-long", out errorCode);
                }

                clean = new AutomationAction(AutomationActionKind.SendAlert, null, message);
                return true;
            }

            default:
                return Fail("action-kind", out errorCode);
        }
    }

    /// <summary>
    /// The name is expected to be normalized already, so length is checked after the ".exe" suffix
    /// and surrounding whitespace are removed.
    /// </summary>
    private static bool IsProgramNameValid(string name, bool allowEmpty)
    {
        if (name.Length == 0)
        {
            return allowEmpty;
        }

        return name.Length <= MaxProgramNameLength
            && !name.Any(char.IsControl)
            && name.IndexOfAny(InvalidProgramNameChars) < 0;
    }

    /// <summary>
    /// Lets each check set the error code and return false in a single statement.
    /// </summary>
    private static bool Fail(string code, out string? errorCode)
    {
        errorCode = code;
        return false;
    }
}
