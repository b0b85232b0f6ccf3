using System.IO.Compression;
using Sentinel.Core.Settings;

namespace Sentinel.Tests.Settings;

public sealed class SettingsArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private SentinelSettingsLayout Layout(string name) => new(Path.Combine(_dir, name, "user"), Path.Combine(_dir, name, "machine"));

    private string ExportFromSource()
    {
        SentinelSettingsLayout source = Layout("source");
        Directory.CreateDirectory(Path.GetDirectoryName(source.PathOf("user-settings.json"))!);
        File.WriteAllText(source.PathOf("user-settings.json"), """{"StartupPage":"Monitoring","DisplayName":"Alex"}""");
        string zip = Path.Combine(_dir, "export.zip");
        SentinelSettingsArchiveResult export = SentinelSettingsArchive.Export(source, zip, "1.0.0", DateTime.UtcNow);
        Assert.True(export.Success);
        Assert.Equal(["user-settings.json"], export.Files);
        return zip;
    }

    [Fact]
    public void Exported_settings_are_staged_for_import_on_another_installation()
    {
        string zip = ExportFromSource();
        SentinelSettingsLayout target = Layout("target");

        SentinelSettingsArchiveResult staged = SentinelSettingsArchive.StageImport(target, zip);

        Assert.True(staged.Success);
        Assert.True(SentinelSettingsArchive.HasPendingImport(target));
        string pending = Path.Combine(target.PendingDirectory, "user-settings.json");
        Assert.Equal("Monitoring", new SentinelUserSettingsService(pending).Load().StartupPage);
    }

    [Fact]
    public void An_archive_whose_file_no_longer_matches_its_manifest_is_refused()
    {
        string zip = ExportFromSource();
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry("user-settings.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("user-settings.json").Open());
            writer.Write("""{"StartupPage":"Diagnostic","DisplayName":"Alex"}""");
        }
        SentinelSettingsLayout target = Layout("target");

        Assert.Equal("invalid-archive", SentinelSettingsArchive.StageImport(target, zip).Error);
        Assert.False(SentinelSettingsArchive.HasPendingImport(target));
    }
}
