using Sentinel.Core.GameMode;

namespace Sentinel.Tests.GameMode;

public sealed class FanCurveTests
{
    private static readonly FanCurvePoint[] Quiet = [new(40, 20), new(80, 60)];

    [Fact]
    public void A_profile_set_drives_each_fan_from_its_curve_with_the_night_profile_and_slow_fall()
    {
        Guid day = Guid.NewGuid(), night = Guid.NewGuid();
        var set = new FanCurveProfileSet(day,
        [
            new FanCurveProfileData(day, "Jour", false, FanCustomCurve.Default.Points),
            new FanCurveProfileData(night, " Nuit ", true, FanCustomCurve.Default.Points, Quiet, [new(30, 30), new(70, 90)], Quiet, FanSmoothing.Slow)
        ], new FanNightSchedule(true, 23 * 60, 7 * 60, night));
        Assert.True(FanCurveProfiles.TryCreate(set, out FanCurveProfiles? profiles, out _));

        Assert.Equal(57.5, FanCurveRegulator.TargetFor(profiles!.InEffect(new DateTime(2025, 1, 1, 12, 0, 0)), FanChannelKind.Case, (62.5, 40)));
        FanCurveProfile asleep = profiles.InEffect(new DateTime(2025, 1, 1, 6, 59, 0));
        Assert.Equal("Nuit", asleep.Name);
        // The GPU fan follows the GPU curve and reading; the case fan the hottest reading on its own curve.
        Assert.Equal(60, FanCurveRegulator.TargetFor(asleep, FanChannelKind.Gpu, (45, 50)));
        Assert.Equal(30, FanCurveRegulator.TargetFor(asleep, FanChannelKind.Case, (45, 50)));
        Assert.Equal(100, FanCurveRegulator.TargetFor(asleep, FanChannelKind.Cpu, (90, null)));
        Assert.Equal(50, asleep.CurveFor(FanChannelKind.Cpu).PercentFor(null));
        Assert.Same(asleep.Common, asleep.CurveFor(FanChannelKind.Pump));

        Assert.Equal(59, FanCurveRegulator.NextPercent(60, 25, asleep.Smoothing));
        Assert.Equal(80, FanCurveRegulator.NextPercent(60, 80, asleep.Smoothing));
        Assert.Equal(25, FanCurveRegulator.NextPercent(60, 25, FanSmoothing.Off));
    }

    [Fact]
    public void A_correction_is_not_saved_over_a_mapping_file_that_could_not_be_read()
    {
        var root = Directory.CreateTempSubdirectory("sentinel-fans").FullName;
        try
        {
            var path = Path.Combine(root, "fan-mappings.json");
            const string stored = """{"SchemaVersion":1,"Entries":[{"ChannelId":"fan1","CustomName":"Avant","RoleOverride":"Radiator"}]}""";
            File.WriteAllText(path, stored);
            var store = new FanUserMappingStore(root);

            Assert.Empty(store.LoadAll());
            Assert.Throws<System.Text.Json.JsonException>(() => store.Save(new("fan2", "Arrière", FanChannelKind.Case, "NCT6798D", DateTime.UtcNow)));
            Assert.Equal(stored, File.ReadAllText(path));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Theory]
    [InlineData("points-count", 40, 30, double.NaN, double.NaN)]
    [InlineData("temperature-range", 10, 30, 60, 50)]
    [InlineData("percent-range", 40, 10, 60, 50)]
    [InlineData("temperature-order", 50.04, 30, 50.01, 40)]
    [InlineData("percent-order", 40, 60, 60, 50)]
    public void A_curve_is_refused_when_its_points_break_a_rule(string error, double t1, double p1, double t2, double p2)
    {
        FanCurvePoint[] points = double.IsNaN(t2) ? [new(t1, p1)] : [new(t1, p1), new(t2, p2)];
        Assert.False(FanCustomCurve.TryCreate(points, out _, out string? code));
        Assert.Equal(error, code);
    }

    [Fact]
    public void A_profile_set_is_refused_for_duplicate_names_a_missing_active_profile_or_a_schedule_without_profile()
    {
        Guid id = Guid.NewGuid();
        FanCurveProfileData Data(Guid profileId, string name) => new(profileId, name, false, Quiet);
        string? Error(FanCurveProfileSet set) => FanCurveProfiles.TryCreate(set, out _, out string? code) ? null : code;

        Assert.Equal("profile-name", Error(new(id, [Data(id, "Calme"), Data(Guid.NewGuid(), "calme ")], FanNightSchedule.Disabled)));
        Assert.Equal("active-missing", Error(new(Guid.NewGuid(), [Data(id, "Calme")], FanNightSchedule.Disabled)));
        Assert.Equal("schedule-profile", Error(new(id, [Data(id, "Calme")], new FanNightSchedule(true, 60, 120, Guid.NewGuid()))));
        Assert.Equal("curve-missing", Error(new(id, [Data(id, "Calme") with { PerRole = true }], FanNightSchedule.Disabled)));
    }
}
