using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>One package winget can upgrade.</summary>
public sealed record WingetUpgrade(string Id, string Name, string InstalledVersion, string AvailableVersion);

/// <summary>
/// The driver packages Sentinel lets winget handle, by id prefix: the vendor shown, the vendor names
/// the inventory gives their devices, and whether the installer takes over the screen (graphics).
/// </summary>
public static class WingetDriverPackages
{
    private static readonly (string Prefix, string Vendor, bool Interactive)[] Packages =
    [
        ("Nvidia.", "NVIDIA", true),
        ("AMD.", "AMD", true),
        ("Intel.", "Intel", false),
        ("Realtek.", "Realtek", false),
        ("Logitech.", "Logitech", false),
        ("Corsair.", "Corsair", false),
    ];

    public static bool IsAllowed(string? packageId) => Find(packageId) is not null;

    public static bool IsInteractive(string? packageId) => Find(packageId)?.Interactive == true;

    public static string VendorOf(string packageId) => Find(packageId)?.Vendor ?? string.Empty;

    public static IEnumerable<string> DriverVendors(string packageId) =>
        Find(packageId) is { } package ? [package.Vendor] : [];

    private static (string Prefix, string Vendor, bool Interactive)? Find(string? packageId) =>
        string.IsNullOrWhiteSpace(packageId)
            ? null
            : Packages.Where(package => packageId.StartsWith(package.Prefix, StringComparison.OrdinalIgnoreCase))
                .Select(package => ((string, string, bool)?)package).FirstOrDefault();
}

/// <summary>Reads winget's console output: its tables and the installer's exit code.</summary>
public static class WingetOutput
{
    private static readonly Regex ExitCode = new(
        @"(?:exit code|code de sortie)\s*:?\s*(?<code>-?\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>The last installer exit code winget printed, or null.</summary>
    public static int? InstallerExitCode(string output) =>
        ExitCode.Matches(output ?? string.Empty).LastOrDefault() is { } match
        && int.TryParse(match.Groups["code"].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var code)
            ? code : null;

    /// <summary>The installer codes that ask for a restart (3010 soft, 1641 initiated).</summary>
    public static bool MeansRebootRequired(int? exitCode) => exitCode is 3010 or 1641;

    /// <summary>
    /// The rows of the first table, cut at the header's column starts (the header sits above a line of
    /// dashes); progress redraws before a carriage return are dropped, and the table ends at the
    /// first line shorter than the last column's start.
    /// </summary>
    public static IEnumerable<string[]> Rows(string output)
    {
        var lines = output.Replace("\r\n", "\n").Split('\n').Select(line => line[(line.LastIndexOf('\r') + 1)..]).ToArray();
        var rule = Array.FindIndex(lines, line => line.Trim().Length > 3 && line.Trim().All(character => character == '-'));
        if (rule < 1) yield break;
        var starts = Regex.Matches(lines[rule - 1], @"\S+").Select(match => match.Index).ToArray();
        foreach (var line in lines.Skip(rule + 1))
        {
            if (starts.Length == 0 || line.TrimEnd().Length <= starts[^1]) yield break;
            yield return starts.Select((start, column) =>
                line[start..(column + 1 < starts.Length ? starts[column + 1] : line.Length)].Trim()).ToArray();
        }
    }
}

/// <summary>Driver packages through the winget command line: what can be upgraded, the upgrade itself, the installed version.</summary>
public sealed class WingetUpdateSource(IProcessRunner runner, string wingetPath = "winget")
{
    private const string Quiet = "--accept-source-agreements --disable-interactivity";
    private static readonly TimeSpan ListTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan UpgradeTimeout = TimeSpan.FromMinutes(30);

    /// <summary>"No installed package found" and "no applicable upgrade": an empty answer, not a failure.</summary>
    private static readonly int[] NothingToUpgrade = [unchecked((int)0x8A150014), unchecked((int)0x8A15002B)];

    /// <summary>The allowed driver packages with an upgrade, or the reason winget could not be read.</summary>
    public async Task<(IReadOnlyList<WingetUpgrade> Upgrades, string? Failure)> FindUpgradesAsync(CancellationToken cancellationToken)
    {
        var run = await TryRunAsync("upgrade " + Quiet, cancellationToken).ConfigureAwait(false);
        if (run is null) return ([], "winget est absent de cette machine.");
        if (run.TimedOut) return ([], "winget n'a pas répondu à temps.");
        var rows = WingetOutput.Rows(run.Output).Where(row => row.Length >= 4).ToArray();
        if (rows.Length == 0 && run.ExitCode != 0 && !NothingToUpgrade.Contains(run.ExitCode))
            return ([], "winget a échoué (0x" + ((uint)run.ExitCode).ToString("X8", CultureInfo.InvariantCulture) + ").");
        return (rows.Where(row => WingetDriverPackages.IsAllowed(row[1]))
            .Select(row => new WingetUpgrade(row[1], row[0], row[2], row[3])).ToArray(), null);
    }

    public Task<ProcessOutcome> UpgradeAsync(string? packageId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        return Task.Run(() => runner.Run(wingetPath,
            $"upgrade --id {packageId} --exact --silent --accept-package-agreements {Quiet}", UpgradeTimeout), cancellationToken);
    }

    /// <summary>The version winget lists for the package, or null when it cannot tell.</summary>
    public async Task<string?> ReadInstalledVersionAsync(string? packageId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(packageId)) return null;
        var run = await TryRunAsync($"list --id {packageId} --exact {Quiet}", cancellationToken).ConfigureAwait(false);
        return run is null || run.TimedOut
            ? null
            : WingetOutput.Rows(run.Output).FirstOrDefault(row => row.Length >= 3 && row[1].Equals(packageId, StringComparison.OrdinalIgnoreCase))?[2];
    }

    /// <summary>Null when winget cannot be started.</summary>
    private Task<ProcessOutcome?> TryRunAsync(string arguments, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            return runner.Run(wingetPath, arguments, ListTimeout);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return (ProcessOutcome?)null;
        }
    }, cancellationToken);
}
