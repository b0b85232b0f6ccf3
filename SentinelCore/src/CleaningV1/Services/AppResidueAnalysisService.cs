using Microsoft.Win32;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>
/// Looks for folders left behind by uninstalled applications: the direct subfolders of the
/// application data folders (ProgramData, roaming and local AppData) that lie under a scanned root
/// and that no installed program matches by name, publisher or install folder (Windows Uninstall
/// keys). Without that list (registry unreadable) nothing is reported.
/// </summary>
public sealed class AppResidueAnalysisService : IAppResidueAnalysisService
{
    private static readonly string[] UninstallKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    /// <summary>Folders of Windows itself and of this program, never one uninstalled program's.</summary>
    private static readonly HashSet<string> SharedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Packages", "Programs", "Temp", "Package Cache", "CrashDumps", "D3DSCache", "EldeVo",
    };

    public Task<IReadOnlyList<AppResidueCandidate>> ScanAsync(
        IReadOnlyList<string> rootPaths,
        IProgress<DeepScanProgress>? progress,
        CancellationToken cancellationToken) => Task.Run(() =>
    {
        var results = new List<AppResidueCandidate>();
        var installed = ReadInstalledNames();
        if (installed is null)
        {
            return (IReadOnlyList<AppResidueCandidate>)results;
        }

        string[] dataFolders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ];
        foreach (var dataFolder in dataFolders.Where(folder => folder.Length > 0 && rootPaths.Any(root => IsUnder(folder, root))))
        {
            foreach (var folder in SafeDirectories(dataFolder))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(folder);
                var key = Key(name);
                if (key.Length < 3 || SharedFolders.Contains(name) || installed.Any(known => known.Contains(key) || key.Contains(known)))
                {
                    continue;
                }

                var lastWrite = Directory.GetLastWriteTimeUtc(folder);
                var idleDays = (DateTime.UtcNow - lastWrite).TotalDays;
                long size = 0;
                var sizeKnown = true;
                try
                {
                    size = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    sizeKnown = false;
                }

                results.Add(new AppResidueCandidate
                {
                    Path = folder,
                    LikelyAppName = name,
                    // An untouched folder is more likely abandoned: 6 months and more give 0.7.
                    ConfidenceScore = idleDays >= 180 ? 0.7 : idleDays >= 30 ? 0.5 : 0.3,
                    Reason = $"Aucun programme installé ne correspond au dossier « {name} »",
                    SizeBytes = size,
                    SizeKnown = sizeKnown,
                    LastModifiedUtc = lastWrite,
                });
            }
        }

        return results;
    }, cancellationToken);

    /// <summary>Names, publishers and install folder names of the installed programs; null when unreadable.</summary>
    private static List<string>? ReadInstalledNames()
    {
        try
        {
            var names = new List<string>();
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                foreach (var path in UninstallKeys)
                {
                    using var uninstall = root.OpenSubKey(path);
                    foreach (var entry in uninstall?.GetSubKeyNames() ?? [])
                    {
                        using var program = uninstall!.OpenSubKey(entry);
                        var location = program?.GetValue("InstallLocation") as string;
                        names.AddRange(new[]
                            {
                                program?.GetValue("DisplayName") as string,
                                program?.GetValue("Publisher") as string,
                                string.IsNullOrWhiteSpace(location) ? null : Path.GetFileName(location.TrimEnd('\\', '/')),
                            }
                            .Select(value => Key(value ?? string.Empty))
                            .Where(value => value.Length >= 3));
                    }
                }
            }

            return names;
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static string Key(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static bool IsUnder(string path, string root)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string[] SafeDirectories(string folder)
    {
        try
        {
            return Directory.GetDirectories(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
