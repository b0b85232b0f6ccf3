using Sentinel.Core;
using Sentinel.Core.GameMode;

namespace Sentinel.Tests.GameMode;

[Collection("SentinelDiagnosticFiles")]
public sealed class GameDetectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-detection-").FullName;

    public GameDetectionTests() => SentinelDiagnosticFiles.RedirectForTests(_dir);

    public void Dispose()
    {
        SentinelDiagnosticFiles.RedirectForTests(null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void A_borderless_full_screen_game_is_accepted_after_three_observations_and_logged()
    {
        Assert.False(GameDetectionPolicy.IsBlockedExecutable("Cyberpunk2077.exe"));
        GameDetectionDecision window = GameDetectionPolicy.EvaluateWindow(2560, 1440, 1.0, false, false, false);
        Assert.Equal((true, "plein_ecran_ou_borderless"), (window.Accepted, window.Reason));

        var tracker = new GameDetectionCandidateTracker();
        Assert.Equal(GameDetectionCandidateState.NewCandidate, tracker.Observe(42, "Cyberpunk2077.exe"));
        Assert.Equal(GameDetectionCandidateState.Observing, tracker.Observe(42, "cyberpunk2077.EXE"));
        tracker.Miss();
        tracker.Miss();
        Assert.Equal(GameDetectionCandidateState.Stabilized, tracker.Observe(42, "Cyberpunk2077.exe"));
        GameDetectionLog.Write("stabilized", "Cyberpunk2077.exe\r\npid 42");

        Assert.EndsWith("[stabilized] Cyberpunk2077.exe  pid 42", File.ReadAllText(Path.Combine(_dir, "Logs", "game-detection.log")).TrimEnd());
    }

    [Theory]
    [InlineData("Steam.exe")]
    [InlineData("GameLauncher.exe")]
    [InlineData(" ")]
    public void Launchers_tools_and_nameless_processes_are_never_games(string executable)
        => Assert.True(GameDetectionPolicy.IsBlockedExecutable(executable));

    [Theory]
    [InlineData(1024, 500, 1.0, false, false, "fenetre_trop_petite")]
    [InlineData(1920, 1080, 0.5, false, false, "couverture_moniteur_50 %")]
    [InlineData(1920, 1080, double.NaN, false, false, null)]
    [InlineData(1920, 1080, 1.0, true, false, "fenetre_outil")]
    [InlineData(1920, 1080, 1.0, false, true, "grande_fenetre_standard")]
    public void Small_partial_tool_or_framed_windows_are_rejected(int width, int height, double coverage, bool tool, bool caption, string? reason)
    {
        GameDetectionDecision decision = GameDetectionPolicy.EvaluateWindow(width, height, coverage, tool, caption, false);
        Assert.False(decision.Accepted);
        if (reason is not null)
            Assert.Equal(reason, decision.Reason);
    }

    [Fact]
    public void Automatic_detection_stays_on_unless_the_saved_preference_turns_it_off()
    {
        var preference = new GameModeAutomationPreferenceService(_dir);
        Assert.True(preference.GetEnabled());
        preference.SetEnabled(false);
        Assert.False(new GameModeAutomationPreferenceService(_dir).GetEnabled());
        File.WriteAllText(Path.Combine(_dir, "game-mode-automation-preference.json"), "{");
        Assert.True(preference.GetEnabled());
    }

    [Fact]
    public void A_candidate_is_dropped_after_three_misses_and_replaced_by_another_process()
    {
        var tracker = new GameDetectionCandidateTracker();
        tracker.Observe(1, "a.exe");
        tracker.Observe(1, "a.exe");
        tracker.Miss();
        tracker.Miss();
        tracker.Miss();
        Assert.Equal(GameDetectionCandidateState.NewCandidate, tracker.Observe(1, "a.exe"));
        Assert.Equal(GameDetectionCandidateState.NewCandidate, tracker.Observe(1, "b.exe"));
    }
}
