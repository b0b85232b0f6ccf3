namespace Sentinel.Core.Automation;

public enum AutomationConditionKind
{
    Metric,
    GameRunning,
    ProcessRunning,
    TimeWindow
}

public enum AutomationMetric
{
    CpuTemperature,
    GpuTemperature,
    CpuLoad,
    GpuLoad,
    MemoryLoad
}

public enum AutomationComparison
{
    Above,
    Below
}

public enum AutomationActionKind
{
    UseFanProfile,
    SendAlert
}

/// <summary>
/// Active is the service's name for Met: every condition of the enabled rule holds.
/// </summary>
public enum AutomationRuleState
{
    Disabled,
    NotMet,
    Met,
    Active = Met
}
