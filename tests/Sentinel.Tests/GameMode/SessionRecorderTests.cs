using Sentinel.Core.GameMode;

namespace Sentinel.Tests.GameMode;

public sealed class SessionRecorderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-sessions-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_session_is_sampled_to_csv_and_summed_up_in_json_under_a_safe_file_name()
    {
        var now = new DateTime(2025, 5, 1, 21, 0, 0, DateTimeKind.Utc);
        double temperature = 70;
        using var recorder = new GameBoostSessionRecorder(() => new GameBoostSessionSampleData("Actif", 90, temperature += 10, 4500,
            null, null, null, 12, [], ["PPT 88 W"], temperature > 85 ? ["capteur GPU absent"] : []), _dir, () => now = now.AddSeconds(1));

        recorder.Start("bin/game\0.exe");
        recorder.TickForTests();
        recorder.TickForTests();
        GameBoostSessionSummary summary = recorder.Stop()!;

        Assert.Equal((2, 3d), (summary.SampleCount, summary.DurationSeconds));
        Assert.Equal(new GameBoostSessionMinMaxAvg(80, 90, 85), summary.CpuTemperatureC);
        Assert.Null(summary.GpuTemperatureC);
        Assert.Equal(["PPT 88 W"], summary.TuningAppliedDistinct);
        Assert.Single(summary.Errors);
        Assert.Equal("20250501-210001-bin_game_.exe.csv", Path.GetFileName(summary.CsvPath));
        Assert.Equal(3, File.ReadAllLines(summary.CsvPath).Length);
        Assert.True(File.Exists(summary.JsonPath));
    }
}
