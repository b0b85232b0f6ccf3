using Sentinel.Core.Automation;

namespace Sentinel.Tests.Automation;

public sealed class AutomationServiceTests : IDisposable
{
    private static readonly Guid RuleId = Guid.NewGuid();
    private static readonly DateTime Start = new(2025, 1, 1, 20, 0, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-automation-").FullName;
    private readonly Guid _profile = Guid.NewGuid();
    private readonly List<Guid?> _fanProfiles = [];
    private readonly List<string?> _messages = [];
    private bool _pro = true;

    public void Dispose() => Directory.Delete(_dir, true);

    private AutomationService Service() => new(new AutomationRuleStore(Path.Combine(_dir, "rules.json")), () => _pro, () => [_profile],
        profile => { _fanProfiles.Add(profile); return true; }, () => true, (_, action) => { _messages.Add(action.Message); return true; });

    private AutomationRuleSet Rules(bool enabled = true, string name = "CPU chaud") => new([new AutomationRule(RuleId, name, enabled,
        [new AutomationCondition(AutomationConditionKind.Metric, AutomationMetric.CpuTemperature, AutomationComparison.Above, 80, HoldSeconds: 10)],
        [new AutomationAction(AutomationActionKind.UseFanProfile, _profile), new AutomationAction(AutomationActionKind.SendAlert, Message: "CPU à 80 °C")])]);

    private static AutomationInputs At(int seconds, double cpuTemperature)
        => new(Start.AddSeconds(seconds), cpuTemperature, null, null, null, null, null, []);

    [Fact]
    public void A_rule_holds_before_imposing_its_fan_profile_and_alert_then_releases_after_the_quiet_period()
    {
        AutomationService service = Service();
        Assert.True(service.SetRules(Rules()).Ok);

        service.Tick(At(0, 85));
        Assert.Equal(AutomationRuleState.NotMet, service.GetState().Statuses.Single().State);
        service.Tick(At(10, 85));
        service.Tick(At(15, 86));
        AutomationRuleStatus met = service.GetState().Statuses.Single();
        Assert.Equal((AutomationRuleState.Met, "applied"), (met.State, met.FanEffect));
        Assert.Equal([_profile], _fanProfiles);
        Assert.Equal(["CPU à 80 °C"], _messages);

        service.Tick(At(20, 70));
        service.Tick(At(45, 70));
        Assert.Equal(AutomationRuleState.Met, service.GetState().Statuses.Single().State);
        service.Tick(At(50, 70));
        Assert.Equal([_profile, null], _fanProfiles);
        Assert.Equal(RuleId, Service().GetState().Rules.Rules.Single().Id);
    }

    [Fact]
    public void Without_Pro_nothing_is_imposed_and_rules_can_only_be_turned_off()
    {
        AutomationService service = Service();
        service.SetRules(Rules());
        service.Tick(At(0, 90));
        service.Tick(At(10, 90));

        _pro = false;
        service.Tick(At(15, 90));
        Assert.Equal([_profile, null], _fanProfiles);
        Assert.Empty(service.GetState().Statuses);
        Assert.Equal("pro_required", service.SetRules(Rules(name: "Autre nom")).ErrorCode);
        Assert.True(service.SetRules(Rules(enabled: false)).Ok);
        Assert.False(Service().GetState().Rules.Rules.Single().Enabled);
    }
}
