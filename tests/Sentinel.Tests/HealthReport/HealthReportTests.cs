using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Licensing;
using Sentinel.Tests.History;

namespace Sentinel.Tests.HealthReport;

public sealed class HealthReportTests : IDisposable
{
    private static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-health").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static UnexpectedShutdownRecord Stop(DateTime restartUtc, UnexpectedShutdownKind kind) =>
        new(CrashJournalBuilder.IdFor(restartUtc), restartUtc, null, kind, 0, null!, null!, null!, null!, []);

    [Fact]
    public void The_report_summarises_the_stored_samples_and_stops_of_the_window()
    {
        // One sample a minute from 40 h to 10 h before now, the machine off for three hours in the
        // middle: two hours of a 92 °C processor, one 91 °C graphics peak, three hours of full memory.
        var start = Now.AddHours(-40);
        var minutes = Enumerable.Range(0, 1201).Concat(Enumerable.Range(1380, 421));
        var database = Samples.Database(_dir, minutes.Select(minute => Samples.At(start.AddMinutes(minute),
            minute is >= 600 and < 720 ? 92 : 60, minute == 100 ? 91 : 55, minute is >= 1400 and < 1580 ? 96 : 40)));
        IReadOnlyList<UnexpectedShutdownRecord> stops =
            [Stop(Now.AddDays(-1), UnexpectedShutdownKind.BugCheck), Stop(Now.AddDays(-2), UnexpectedShutdownKind.ForcedPowerOff), Stop(Now.AddDays(-9), UnexpectedShutdownKind.Freeze)];
        var gate = new SentinelServiceLicenseGate(Path.Combine(_dir, "license.json"), () => "SEN1-TEST");
        var free = new HealthReportService(() => new SqliteHealthSampleReader(database), () => stops,
            () => gate.GetCurrent().HasProAccess(DateTimeOffset.UtcNow), () => Now, TimeZoneInfo.Utc);

        var report = free.Build(30);

        Assert.Equal((7, true, (HealthPeriod?)null), (report.Days, report.Restricted, report.Previous));
        var current = report.Current;
        Assert.Equal(1622, current.Samples);
        Assert.Equal(1622 / 60.0, current.HoursMonitored, 6);
        Assert.Equal((2.0, 90), (Math.Round(current.Cpu.HoursAbove2, 6), current.Cpu.Threshold2));
        Assert.Equal((91.0, start.AddMinutes(100)), (current.Gpu.Maximum, current.Gpu.MaximumAtUtc));
        Assert.Equal(3.0, current.Memory.HoursHigh, 6);
        Assert.Equal([new DateTime(2025, 3, 8), new DateTime(2025, 3, 9), new DateTime(2025, 3, 10)], current.Days.Select(day => day.Day));
        Assert.Equal(new HealthStopsSummary(2, 1, 0, 0, 1), report.Stops);
        Assert.Equal([HealthFindingKind.Stops, HealthFindingKind.CpuHot, HealthFindingKind.GpuPeak, HealthFindingKind.MemoryHigh],
            report.Findings.Select(finding => finding.Kind));
    }

    [Fact]
    public void A_request_is_served_once_computed_and_a_failed_run_is_reported_once_then_retried()
    {
        var runs = 0;
        var missing = new SqliteHealthSampleReader(Path.Combine(_dir, "none.db"));
        var service = new HealthReportService(() => ++runs == 1 ? throw new IOException("disque") : missing,
            () => [], () => false, () => Now, TimeZoneInfo.Utc, run: work => { work(); return Task.CompletedTask; });

        var failed = service.Request(7);
        Assert.Equal((false, true), (failed.Ready, failed.Failed));
        var served = service.Request(7);
        Assert.True(served.Ready);
        Assert.Equal([HealthFindingKind.LowCoverage], served.Report!.Findings.Select(finding => finding.Kind));
        Assert.Equal(2, runs);
    }
}
