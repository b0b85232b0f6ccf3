using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.ScheduledCleaning;

namespace Sentinel.Tests.ScheduledCleaning;

public sealed class ScheduledCleaningTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-cleaning").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_weekly_slot_is_due_once_crossed_after_activation_until_a_run_other_than_cancelled_starts_and_free_runs_none()
    {
        // Activated on Sunday 2 March 2025, every Monday at 09:00 (UTC zone).
        var settings = CleaningScheduleSettings.Default with
        {
            Enabled = true, EnabledSinceUtc = new DateTime(2025, 3, 2, 10, 0, 0, DateTimeKind.Utc),
            Day = DayOfWeek.Monday, TimeMinutes = 9 * 60,
        };
        var monday = new DateTime(2025, 3, 3, 9, 0, 0, DateTimeKind.Utc);
        bool Due(DateTime now, IReadOnlyList<CleaningRunRecord>? history = null, CleaningScheduleSettings? with = null) =>
            ScheduledCleaningPolicy.IsDue(with ?? settings, history ?? [], now, TimeZoneInfo.Utc);
        CleaningRunRecord Run(CleaningRunOutcome outcome) => new("r", monday.AddMinutes(1), monday.AddMinutes(2), CleaningRunTrigger.Scheduled, outcome, 7, 0, 0, 0, 0, 0, 0);

        Assert.False(Due(monday.AddMinutes(-1)));
        Assert.True(Due(monday));
        Assert.False(Due(monday.AddHours(1), [Run(CleaningRunOutcome.Failed)]));
        Assert.True(Due(monday.AddHours(1), [Run(CleaningRunOutcome.Cancelled)]));

        // The service asks the licence gate, which answers Free: a due slot is refused as not Pro.
        var gate = new SentinelServiceLicenseGate(Path.Combine(_dir, "license.json"), () => "SEN1-TEST");
        ScheduledCleaningVerdict Verdict(CleaningScheduleSettings with) => ScheduledCleaningPolicy.Evaluate(with, [], monday, TimeZoneInfo.Utc,
            gate.GetCurrent().HasProAccess(DateTimeOffset.UtcNow), true, TimeSpan.FromMinutes(10), false);
        Assert.Equal([ScheduledCleaningVerdict.Disabled, ScheduledCleaningVerdict.NotPro], [Verdict(settings with { Enabled = false }), Verdict(settings)]);

        // Saved after Monday's slot, the schedule owes nothing before the next Monday.
        Assert.True(ScheduledCleaningRules.TryNormalize(settings, null, monday.AddMinutes(30), out var resaved, out _));
        Assert.False(Due(monday.AddHours(1), with: resaved));
        Assert.Equal(monday.AddDays(7), ScheduledCleaningPolicy.NextSlot(resaved, monday.AddHours(1)));
        Assert.Equal(monday.AddDays(-1), ScheduledCleaningPolicy.LatestSlot(settings with { Frequency = CleaningFrequency.Daily }, monday.AddMinutes(-1)));
    }

    [Fact]
    public async Task A_run_cleans_only_the_files_older_than_the_chosen_age_and_records_itself()
    {
        string user = Path.Combine(_dir, "temp"), cache = Path.Combine(_dir, "cache");
        var old = DateTime.UtcNow.AddDays(-10);
        void Write(string path, int bytes, DateTime? writtenUtc = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, writtenUtc ?? DateTime.UtcNow);
        }
        Write(Path.Combine(user, "old.tmp"), 100, old);
        Write(Path.Combine(user, "new.tmp"), 50);
        Write(Path.Combine(user, "setup", "inner.log"), 30, old);
        Directory.SetLastWriteTimeUtc(Path.Combine(user, "setup"), old);
        Write(Path.Combine(cache, "thumb.bin"), 200, old);
        var maintenance = new MaintenanceService(new MaintenanceLocationSet(user, Path.Combine(_dir, "windows"), cache, []));
        var service = new ScheduledCleaningService(new ScheduledCleaningStore(Path.Combine(_dir, "schedule.json")), maintenance);

        var refused = service.Save(CleaningScheduleSettings.Default with { MinimumAgeDays = 2 });
        Assert.Equal((false, "age"), (refused.Success, refused.ErrorCode));
        Assert.True(service.Save(CleaningScheduleSettings.Default with { MinimumAgeDays = 7 }).Success);

        var preview = service.Preview();
        var temp = preview.Targets.Single(target => target.Category == MaintenanceCategory.UserTemporaryFiles);
        Assert.Equal((2, 1, 130L, 1), (temp.FileCount, temp.DirectoryCount, temp.ReclaimableBytes, preview.KeptRecentFiles));
        Assert.True(File.Exists(Path.Combine(user, "old.tmp")));

        var run = await service.RunAsync(CleaningRunTrigger.Manual);

        var record = run.Record!;
        Assert.Equal((true, CleaningRunOutcome.Completed), (run.Started, record.Outcome));
        Assert.Equal((3, 1, 330L, 1, 0), (record.DeletedFiles, record.DeletedDirectories, record.ReclaimedBytes, record.KeptRecentFiles, record.HardErrors));
        Assert.Equal(["new.tmp"], Directory.GetFileSystemEntries(user).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFileSystemEntries(cache));
        Assert.Equal(record, service.Get().History.Single());

        // A stored age of 0 days runs with the preview's one-day floor: the new file stays.
        var store = new ScheduledCleaningStore(Path.Combine(_dir, "schedule.json"));
        Assert.True(store.Save(store.Load() with { Settings = CleaningScheduleSettings.Default with { MinimumAgeDays = 0 } }, out _));
        Assert.True((await service.RunAsync(CleaningRunTrigger.Manual)).Started);
        Assert.True(File.Exists(Path.Combine(user, "new.tmp")));
    }
}
