using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameLibrary.Identity;

namespace Sentinel.Tests.GameLibrary;

public sealed class GameIdentityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-games-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private InstalledGame Game(string id, string folder) => new()
    {
        Id = id, Name = id, Provider = "Steam", InstallDirectory = Path.Combine(_dir, folder), ExecutableNames = ["Game.exe"]
    };

    [Fact]
    public void A_confirmed_mapping_wins_until_the_executable_changes_then_evidence_decides()
    {
        InstalledGame[] games = [Game("Alpha", "alpha"), Game("Beta", "beta")];
        string exe = Path.Combine(_dir, "alpha", "bin", "game.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "v1");
        var identity = new GameProcessIdentity(7, "game.exe", exe, null, null, "Steam Inc.");
        var resolver = new GameIdentityResolver(new GameIdentityMappingStore(Path.Combine(_dir, "mappings.json")));

        GameIdentityMatch byEvidence = resolver.Resolve(identity, games);
        Assert.Equal(("Alpha", GameIdentityConfidence.High), (byEvidence.MatchedGame?.Id, byEvidence.Confidence));
        Assert.Equal(125, byEvidence.Candidates[0].Score);

        resolver.RegisterConfirmedMapping(exe, "game.exe", "Alpha", games);
        Assert.Equal(GameIdentityConfidence.Confirmed, resolver.Resolve(identity, games).Confidence);

        File.WriteAllText(exe, "v2-patched");
        GameIdentityMatch changed = resolver.Resolve(identity, games);
        Assert.Equal(GameIdentityConfidence.High, changed.Confidence);
        Assert.Contains("identité fichier modifiée", Assert.Single(changed.InvalidMappings));

        GameIdentityMatch nameOnly = resolver.Resolve(identity with { ExecutablePath = null, Publisher = null }, games);
        Assert.True(nameOnly.Ambiguous);
        Assert.Null(nameOnly.MatchedGame);
    }
}
