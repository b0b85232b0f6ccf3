using Microsoft.Win32;

namespace Sentinel.Core.Startup;

/// <summary>
/// Services started automatically (Start = 2) from HKLM\SYSTEM\CurrentControlSet\Services: Win32
/// service processes only, Windows' own binaries left out.
/// </summary>
public sealed class RegistryAutoServiceSource : IAutoServiceSource
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    public IReadOnlyList<AutoServiceInfo> ReadAll()
    {
        string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var services = new List<AutoServiceInfo>();
        using RegistryKey? root = Registry.LocalMachine.OpenSubKey(ServicesKey, writable: false);
        foreach (string name in root?.GetSubKeyNames() ?? [])
        {
            using RegistryKey? key = root!.OpenSubKey(name, writable: false);
            // Type 0x10/0x20 are own and shared service processes; drivers have lower bits.
            if (key?.GetValue("Start") is not 2 || key.GetValue("Type") is not int type || (type & 0x30) == 0
                || key.GetValue("ImagePath") is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
            {
                continue;
            }

            string expanded = Environment.ExpandEnvironmentVariables(imagePath.Trim());
            if (IsInsideWindows(expanded, systemRoot)) continue;
            // An indirect display name ("@file.dll,-100") needs the resource: the key name stands in.
            string displayName = key.GetValue("DisplayName") is string shown && !shown.StartsWith('@') ? shown : name;
            services.Add(new AutoServiceInfo(name, displayName, expanded, key.GetValue("DelayedAutostart") is 1));
        }

        return services;
    }

    /// <summary>
    /// True when the executable of the command (quoted or not) lies under the Windows folder; a bare
    /// "system32\…" path, as services write it, counts too.
    /// </summary>
    public static bool IsInsideWindows(string path, string systemRoot)
    {
        string trimmed = path.Trim();
        string executable = trimmed.StartsWith('"')
            ? trimmed.Trim('"').Split('"')[0]
            : trimmed.Split(' ')[0];
        if (executable.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)
            || executable.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string root = systemRoot.TrimEnd('\\', '/');
        return root.Length > 0 && executable.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase);
    }
}
