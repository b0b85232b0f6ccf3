/*
 * Immutable records that model automation rules: a rule set holds rules, each rule pairs a list of
 * conditions with a list of actions, and a separate record carries one snapshot of clock, sensor
 * and process inputs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Automation;

/// <summary>
/// Every parameter except Kind has a default, so a condition can be built from Kind alone.
/// </summary>
public sealed record AutomationCondition(
    AutomationConditionKind Kind,
    AutomationMetric Metric = AutomationMetric.CpuTemperature,
    AutomationComparison Comparison = AutomationComparison.Above,
    double Threshold = 0,
    int HoldSeconds = 0,
    string? Name = null,
    int FromMinute = 0,
    int ToMinute = 0);

public sealed record AutomationAction(
    AutomationActionKind Kind,
    Guid? ProfileId = null,
    string? Message = null);

public sealed record AutomationRule(
    Guid Id,
    string Name,
    bool Enabled,
    IReadOnlyList<AutomationCondition> Conditions,
    IReadOnlyList<AutomationAction> Actions);

public sealed record AutomationRuleSet(IReadOnlyList<AutomationRule> Rules)
{
    /// <summary>
    /// One shared instance backed by an empty array, giving a rule set with zero rules.
    /// </summary>
    public static AutomationRuleSet Empty { get; } = new(Array.Empty<AutomationRule>());
}

/// <summary>
/// Each sensor reading is nullable, so an unavailable value is represented as null rather than 0.
/// </summary>
public sealed record AutomationInputs(
    DateTime LocalNow,
    double? CpuTemperatureC,
    double? GpuTemperatureC,
    double? CpuLoadPercent,
    double? GpuLoadPercent,
    double? MemoryLoadPercent,
    string? GameExecutable,
    IReadOnlyCollection<string> ProcessNames);
