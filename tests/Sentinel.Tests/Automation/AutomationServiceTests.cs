using Sentinel.Core.Automation;
using Sentinel.Core.Licensing;

namespace Sentinel.Tests.Automation;

public sealed class AutomationServiceTests : IDisposable
{
    private static readonly Guid RuleId = Guid.NewGuid();
    private static readonly DateTime Start = new(2025, 1, 1, 20, 0, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-automation-").FullName;
    private readonly Guid _profile = Guid.NewGuid();
    private readonly List<Guid?> _fanProfiles = [];
    private readonly List<string?> _messages = [];

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The service as the program builds it, asking the licence gate, which answers Free.</summary>
    private AutomationService Service()
    {
        var gate = new SentinelServiceLicenseGate(Path.Combine(_dir, "license.json"), () => "SEN1-TEST");
        return new(new AutomationRuleStore(Path.Combine(_dir, "rules.json")), () => gate.GetCurrent().HasProAccess(DateTimeOffset.UtcNow),
            () => [_profile], profile => { _fanProfiles.Add(profile); return true; }, () => true, (_, action) => { _messages.Add(action.Message); return true; });
    }

    private AutomationRuleSet Rules(bool enabled = true, string name = "CPU chaud") => new([new AutomationRule(RuleId, name, enabled,
        [new AutomationCondition(AutomationConditionKind.Metric, AutomationMetric.CpuTemperature, AutomationComparison.Above, 80, HoldSeconds: 10)],
        [new AutomationAction(AutomationActionKind.UseFanProfile, _profile), new AutomationAction(AutomationActionKind.SendAlert, Message: "CPU à 80 °C")])]);

    private static AutomationInputs At(int seconds, double cpuTemperature)
        => new(Start.AddSeconds(seconds), cpuTemperature, null, null, null, null, null, []);

    [Fact]
    public void A_rule_holds_before_prescribing_its_fan_profile_and_alert_once_then_releases_after_the_quiet_period()
    {
        var engine = new AutomationEngine();
        AutomationRuleSet rules = Rules();

        Assert.Equal(AutomationRuleState.NotMet, engine.Evaluate(rules, At(0, 85)).Statuses.Single().State);
        AutomationOutput met = engine.Evaluate(rules, At(10, 85));
        Assert.Equal((AutomationRuleState.Met, _profile), (met.Statuses.Single().State, met.FanProfileId));
        Assert.Equal(["CPU à 80 °C"], met.Firings.Select(firing => firing.Action.Message));
        Assert.Empty(engine.Evaluate(rules, At(15, 86)).Firings);

        engine.Evaluate(rules, At(20, 70));
        Assert.Equal(_profile, engine.Evaluate(rules, At(45, 70)).FanProfileId);
        Assert.Null(engine.Evaluate(rules, At(50, 70)).FanProfileId);
    }

    [Fact]
    public void Without_Pro_nothing_is_imposed_and_rules_can_only_be_turned_off()
    {
        Assert.True(new AutomationRuleStore(Path.Combine(_dir, "rules.json")).Save(Rules(), out _));
        AutomationService service = Service();
        service.Tick(At(0, 90));
        service.Tick(At(10, 90));

        Assert.Equal((false, false), (service.GetState().ProAllowed, service.GetState().Statuses.Any()));
        Assert.Equal((0, 0), (_fanProfiles.Count, _messages.Count));
        Assert.Equal("pro_required", service.SetRules(Rules(name: "Autre nom")).ErrorCode);
        Assert.True(service.SetRules(Rules(enabled: false)).Ok);
        Assert.False(Service().GetState().Rules.Rules.Single().Enabled);
    }
}
