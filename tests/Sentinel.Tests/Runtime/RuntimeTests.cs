using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware;
using Sentinel.Core.Hardware.Models;
using Sentinel.Core.Hardware.Providers;
using Sentinel.Core.History;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;
using Sentinel.Service;

namespace Sentinel.Tests.Runtime;

public sealed class RuntimeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-runtime").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A 96 °C processor and a 60 °C graphics card.</summary>
    private sealed class Sensors : IHardwareSnapshotProvider, ICpuTemperatureFallbackProvider
    {
        public HardwareSnapshot ReadSnapshot() => new("Test CPU", 50, 3600, new(96, HardwareMetricSource.LibreHardwareMonitor, "Tctl"),
            "Test GPU", 40, 1500, 1000, 8000, new(60, HardwareMetricSource.LibreHardwareMonitor, "GPU Core"));

        public SensorReading TryReadCpuTemperature(string cpuName) => SensorReading.Unavailable;

        public void Dispose()
        {
        }
    }

    [Fact]
    public void The_collect_cycle_reads_the_sensors_raises_alerts_and_writes_history_when_a_flush_is_due()
    {
        var sensors = new Sensors();
        var store = new SqliteHistoryStore(Path.Combine(_dir, "history.db"));
        var runtime = new SentinelRuntime(new HardwareManager(sensors, sensors), new StorageMonitor(), new StartupMonitor(),
            new AlertEngine(ServicosMonitoramento.LimitesAlerta), new DiagnosticEngine(), new GameModeManager(ServicosMonitoramento.CadenciaModoJogo),
            new MonitoringHistory(), store);
        DateTime start = DateTime.UtcNow;
        int Stored() => store.GetMonitoringSamples(start.AddMinutes(-1), start.AddMinutes(5)).Count;

        SentinelRuntimeSnapshot first = runtime.Collect(start);
        Assert.True(first.NonCriticalDataRefreshed && first.HistoryPersisted);
        Assert.Equal((96, "Test GPU"), (first.System.CpuTemperatureC, first.System.GpuName));
        SentinelAlert hot = Assert.Single(first.ActiveAlerts, alert => alert.Type == AlertType.CpuTemperature);
        Assert.Equal(AlertSeverity.Critical, hot.Severity);
        Assert.Contains(first.Processes, process => process.ProcessId == Environment.ProcessId);
        Assert.True(first.System is { TotalMemoryGb: > 0, UsedMemoryGb: > 0, MemoryLoadPercent: > 0 and < 100 });

        // Two seconds later: sensors only, the sample kept in memory until the minute's flush.
        SentinelRuntimeSnapshot second = runtime.Collect(start.AddSeconds(2));
        Assert.False(second.NonCriticalDataRefreshed || second.HistoryPersisted);
        Assert.Same(second, runtime.GetLastSnapshot());
        Assert.Equal((2, 1), (runtime.GetMonitoringSamples(MonitoringWindow.OneMinute).Count, Stored()));
        Assert.True(runtime.Collect(start.AddSeconds(61)).HistoryPersisted);
        Assert.Equal(3, Stored());
        Assert.True(runtime.AcknowledgeAlert(hot.Id));
        Assert.True(Assert.Single(runtime.GetAlertHistory(start.AddMinutes(-1), 10)).IsAcknowledged);

        // A database that fails is reported in the cycle's errors, and the cycle still answers.
        store.Dispose();
        SentinelRuntimeSnapshot failed = runtime.Collect(start.AddSeconds(122));
        Assert.False(failed.HistoryPersisted);
        Assert.Equal("History", Assert.Single(failed.Errors).Component);
    }
}
