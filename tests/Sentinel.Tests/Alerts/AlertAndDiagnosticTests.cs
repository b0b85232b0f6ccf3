using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Models;
using Sentinel.Core.Storage;

namespace Sentinel.Tests.Alerts;

public sealed class AlertAndDiagnosticTests
{
    private static readonly AlertThresholds Thresholds = new(
        new UpperAlertThresholds(80, 90, 100), new UpperAlertThresholds(80, 90, 100), new UpperAlertThresholds(80, 90, 95),
        new LowerAlertThresholds(20, 10, 5), new UpperAlertThresholds(50, 80, 95), new UpperAlertThresholds(1e9, 2e9, 4e9));

    private static SystemSnapshot System(double cpuTemperature, DateTime at) => new(
        at, "Test CPU", 20, cpuTemperature, 3600, "Test GPU", 10, 1500, 50, 1000, 8000, 32, 12, 40, 0, 0,
        [new DriveSnapshot(@"C:\", "Système", 500, 250, 50)]);

    [Fact]
    public void Alerts_follow_the_readings_and_an_acknowledgement_lasts_until_the_severity_rises()
    {
        var engine = new AlertEngine(Thresholds);
        DateTime start = new(2025, 1, 1, 12, 0, 0);
        var failingDisk = new StorageSnapshot(start, 0, @"\\.\PHYSICALDRIVE0", "Disk", "1.0", "Nvme", StorageDeviceKind.Nvme,
            1UL << 40, 40, 90, StorageHealthStatus.Caution, 100, 10, [], "");

        IReadOnlyList<SentinelAlert> first = engine.Evaluate(System(92, start), [failingDisk]);
        Assert.Equal(AlertSeverity.Important, first.Single(alert => alert.Type == AlertType.SmartHealth).Severity);
        SentinelAlert cpu = first.Single(alert => alert.Type == AlertType.CpuTemperature);
        Assert.Equal(AlertSeverity.Important, cpu.Severity);

        Assert.False(engine.Acknowledge("unknown"));
        Assert.True(engine.Acknowledge(cpu.Id));
        SentinelAlert again = engine.Evaluate(System(93, start.AddSeconds(5))).Single();
        Assert.True(again.IsAcknowledged);
        Assert.Equal((cpu.Id, start), (again.Id, again.FirstObserved));

        SentinelAlert critical = engine.Evaluate(System(101, start.AddSeconds(10))).Single();
        Assert.Equal((AlertSeverity.Critical, false), (critical.Severity, critical.IsAcknowledged));
        Assert.Empty(engine.Evaluate(System(60, start.AddSeconds(15))));
        Assert.Empty(engine.GetActiveAlerts());
    }

    [Fact]
    public void An_important_alert_puts_the_diagnostic_at_attention_with_its_recommendation()
    {
        SystemSnapshot system = System(92, DateTime.Now);
        Assert.Equal(DiagnosticStatus.Excellent, new DiagnosticEngine().Run(System(60, DateTime.Now), []).Status);

        DiagnosticResult result = new DiagnosticEngine().Run(system, new AlertEngine(Thresholds).Evaluate(system));

        Assert.Equal(DiagnosticStatus.Attention, result.Status);
        Assert.Equal(AlertSeverity.Important, result.Findings[0].Severity);
        Assert.Contains("Vérifier le refroidissement CPU et la circulation d'air.", result.Recommendations);
    }
}
