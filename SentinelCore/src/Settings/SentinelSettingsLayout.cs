namespace Sentinel.Core.Settings;

/// <summary>
/// Where each exportable setting file lives: the user's preferences under the local application data
/// folder, the machine-wide ones (automation rules, game mode choice) under the shared one. An archive
/// names each file by its bare name, so the names are unique.
/// </summary>
public sealed class SentinelSettingsLayout
{
    private readonly Dictionary<string, string> _paths;

    public SentinelSettingsLayout(string? userDirectory = null, string? machineDirectory = null)
    {
        string user = userDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel");
        string machine = machineDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel");
        _paths = new(StringComparer.Ordinal)
        {
            ["user-settings.json"] = Path.Combine(user, "user-settings.json"),
            ["language.json"] = Path.Combine(user, "language.json"),
            ["rules.json"] = Path.Combine(machine, "Automation", "rules.json"),
            ["game-mode-automation-preference.json"] = Path.Combine(machine, "GameMode", "game-mode-automation-preference.json"),
        };
        PendingDirectory = Path.Combine(user, "Settings", "PendingImport");
        BackupsDirectory = Path.Combine(user, "Settings", "Backups");
    }

    public static IReadOnlyList<string> KnownNames { get; } =
        ["user-settings.json", "language.json", "rules.json", "game-mode-automation-preference.json"];

    /// <summary>Staged import, applied in place of the files in use at the next start.</summary>
    public string PendingDirectory { get; }

    public string BackupsDirectory { get; }

    public string PathOf(string name) => _paths[name];
}
