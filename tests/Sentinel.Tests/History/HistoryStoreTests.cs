using Sentinel.Core.Alerts;
using Sentinel.Core.History;
using Sentinel.Core.Monitoring;

namespace Sentinel.Tests.History;

/// <summary>Samples and a history database on a temporary folder, shared by the history, health and crash tests.</summary>
internal static class Samples
{
    public static MonitoringSample At(DateTime utc, double? cpuCelsius, double? gpuCelsius = null, double memoryPercent = 40) =>
        new(utc, 30, cpuCelsius, 3600, 20, gpuCelsius, 1000, 8000, memoryPercent, 12, 32, 0, 0);

    public static string Database(string directory, IEnumerable<MonitoringSample> samples)
    {
        var path = Path.Combine(directory, "history.db");
        using var store = new SqliteHistoryStore(path);
        foreach (var sample in samples)
        {
            store.SaveMonitoringSample(sample);
        }

        return path;
    }
}

public sealed class HistoryStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-history").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Samples_alerts_maxima_and_events_round_trip_and_the_purge_spares_the_samples()
    {
        var start = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var path = Samples.Database(_dir, Enumerable.Range(0, 30).Select(minute =>
            Samples.At(start.AddMinutes(minute), 50 + minute, minute % 2 == 0 ? 60 : null)));

        // The schema is made on open and found again on the next open.
        using var store = new SqliteHistoryStore(path);
        var all = store.GetMonitoringSamples(start, start.AddHours(1));
        Assert.Equal(30, all.Count);
        Assert.Equal((start.AddMinutes(29), 79.0, (double?)null), (all[^1].Timestamp.ToUniversalTime(), all[^1].CpuTemperatureC, all[^1].GpuTemperatureC));
        var thinned = store.GetMonitoringSamples(start, start.AddHours(1), maxPoints: 10);
        Assert.InRange(thinned.Count, 2, 10);
        Assert.Equal(start.AddMinutes(29), thinned[^1].Timestamp.ToUniversalTime());
        var page = store.ReadMonitoringSamplesAfter(start, start.AddHours(1), 5);
        Assert.Equal(Enumerable.Range(1, 5).Select(minute => start.AddMinutes(minute)), page.Select(sample => sample.Timestamp.ToUniversalTime()));

        var alert = new SentinelAlert("cpu-temp", start, start.AddMinutes(5), AlertType.CpuTemperature, AlertSeverity.Important,
            "CPU", 92, 90, "°C", "Processeur chaud", "Vérifier le refroidissement", false);
        store.SaveAlert(alert);
        Assert.True(store.AcknowledgeAlert("cpu-temp"));
        Assert.False(store.AcknowledgeAlert("unknown"));
        Assert.Equal(alert with { IsAcknowledged = true }, store.GetAlerts(start).Single());

        Assert.True(store.RecordTemperatureMaximum(start, 71.5, null));
        Assert.True(store.RecordTemperatureMaximum(start.AddHours(1), 68, 55));
        Assert.False(store.RecordTemperatureMaximum(start, null, double.NaN));
        var maximum = store.GetTemperatureMaxima(DateOnly.FromDateTime(start)).Single();
        Assert.Equal((71.5, (double?)55), (maximum.CpuMaximumCelsius, maximum.GpuMaximumCelsius));
        var diagnostic = store.SaveDiagnostic(new(start, Sentinel.Core.Diagnostics.DiagnosticStatus.Excellent, [], ["ok"], ["CPU"], []));
        Assert.Equal(["ok"], store.GetDiagnostics(start).Single(stored => stored.Id == diagnostic).Diagnostic.Recommendations);
        store.RecordEvent(start, "alerte", AlertSeverity.Important, "CPU", "  Surchauffe ");
        store.RecordMaintenance(start.AddDays(2), "nettoyage", "ok");
        Assert.Equal("Surchauffe", store.GetEvents(start).Single().Message);

        var purged = store.PurgeBefore(start.AddDays(1));
        Assert.Equal(new HistoryPurgeResult(1, 1, 1, 1, 0), purged);
        Assert.Empty(store.GetAlerts(DateTime.MinValue));
        Assert.Single(store.GetMaintenanceEvents(DateTime.MinValue));
        Assert.Equal(30, store.GetMonitoringSamples(start, start.AddHours(1)).Count);
    }
}
