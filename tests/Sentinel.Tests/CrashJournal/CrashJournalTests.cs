using Sentinel.Core.CrashJournal;
using Sentinel.Core.PerformanceLab;
using Sentinel.Tests.History;

namespace Sentinel.Tests.CrashJournal;

public sealed class CrashJournalTests : IDisposable
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-crash").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Events(Func<WindowsCrashEvidence> read) : IWindowsCrashEventSource
    {
        public WindowsCrashEvidence Read(DateTime sinceUtc, DateTime untilUtc) => read();
    }

    [Fact]
    public void A_scan_joins_the_windows_events_and_stored_samples_into_one_record_per_restart()
    {
        DateTime bugCheck = Now.AddDays(-3), freeze = Now.AddDays(-2), forced = Now.AddDays(-1);
        var evidence = new WindowsCrashEvidence(
            [new(bugCheck, 1, 0, false), new(freeze, 2, 0, false), new(forced, 3, 0, true)],
            [new(bugCheck.AddSeconds(30), 0x116, "0x1, 0x2", @"C:\Windows\Minidump\a.dmp")],
            [new(freeze.AddSeconds(20), freeze.AddMinutes(-5))],
            [new(bugCheck.AddMinutes(-5), CrashSignalKind.Whea, "WHEA 18"), new(bugCheck.AddMinutes(-5), CrashSignalKind.Whea, "WHEA 18")]);
        var failing = false;
        var journal = Path.Combine(_dir, "journal.json");
        var database = Samples.Database(_dir, Enumerable.Range(5, 16).Select(minute => Samples.At(freeze.AddMinutes(-minute), 70 + minute)));
        var service = new CrashJournalService(
            new Events(() => failing ? throw new UnauthorizedAccessException("refusé") : evidence),
            CrashJournalService.HistorySamples(database),
            CrashJournalService.PerformanceLabActivity(new PerformanceLabStore(Path.Combine(_dir, "lab.json"))),
            new CrashJournalStore(journal),
            () => Now);

        var scan = service.Scan();

        Assert.Equal((3, (string?)null), (scan.NewRecords, scan.Warning));
        Assert.Equal([UnexpectedShutdownKind.ForcedPowerOff, UnexpectedShutdownKind.Freeze, UnexpectedShutdownKind.BugCheck], scan.Records.Select(record => record.Kind));
        var crash = scan.Records[2];
        Assert.Equal((0x116u, "VIDEO_TDR_FAILURE", "0x1, 0x2"), (crash.BugCheckCode, crash.BugCheckName, crash.BugCheckParameters));
        Assert.Equal(CrashSignalKind.Whea, Assert.Single(crash.Signals).Kind);
        var frozen = scan.Records[1];
        Assert.Equal((300.0, 11, 75.0, 85.0), (frozen.SilenceSeconds, frozen.Telemetry.SampleCount, frozen.Telemetry.CpuTemperatureC, frozen.Telemetry.MaxCpuTemperatureC));

        Assert.Equal((0, 3), (service.Scan().NewRecords, service.Get().Records.Count));
        // A journal another process holds is not taken for a corrupt one and set aside.
        using (File.Open(journal, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => service.Get());
        Assert.Equal(3, service.Get().Records.Count);
        Assert.Equal(2, service.Delete(frozen.Id).Records.Count);
        Assert.Equal(2, service.Scan().Records.Count);
        Assert.Empty(service.Clear().Records);
        Assert.Empty(service.Scan().Records);

        failing = true;
        Assert.StartsWith("Lecture des journaux Windows impossible", service.Scan().Warning);
    }
}
