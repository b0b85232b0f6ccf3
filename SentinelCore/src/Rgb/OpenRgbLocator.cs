/*
 * Finds an OpenRGB executable and checks whether its process or server port is up. It can also
 * start the program in server mode. Candidates yields paths lazily in priority order, and
 * FindExecutable stops at the first file that exists, so later directory scans and the process
 * lookup run only when earlier paths miss. Each public method catches exceptions and reports
 * failure as null or false; TryLaunchServer also returns the message. No state is shared between
 * calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sentinel.Core.Rgb;

public static class OpenRgbLocator
{
    public const string OfficialSiteUrl = "https://openrgb.org/";
    private const string ExecutableName = "OpenRGB.exe";

    /// <summary>
    /// The configured path is tried first, after trimming. Returns null when no candidate exists.
    /// </summary>
    public static string? FindExecutable(string? configuredPath = null)
    {
        foreach (var candidate in Candidates(configuredPath))
        {
            try
            {
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // Ignore malformed candidate paths.
            }
        }

        return null;
    }

    /// <summary>
    /// Matches the process name without its extension and disposes every returned Process handle.
    /// Any failure reports false.
    /// </summary>
    public static bool IsProcessRunning()
    {
        try
        {
            var processes = Process.GetProcessesByName("OpenRGB");
            var running = processes.Length > 0;
            foreach (var process in processes)
                process.Dispose();
            return running;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsServerReachable(string host, int port, int timeoutMs = 400)
    {
        try
        {
            // Loopback hosts are checked against the local table of listening sockets without
            // opening a connection. A port counts if it is bound to a loopback address or to a
            // wildcard address. The host match is exact, so a host like "LOCALHOST" takes the
            // connect path below.
            if (host is "127.0.0.1" or "localhost" or "::1")
            {
                return IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners()
                    .Any(endpoint => endpoint.Port == port && (IPAddress.IsLoopback(endpoint.Address)
                        || endpoint.Address.Equals(IPAddress.Any) || endpoint.Address.Equals(IPAddress.IPv6Any)));
            }

            using var client = new TcpClient();
            // Wait returns false once timeoutMs passes. A faulted connect makes Wait throw, and
            // the catch turns that into false.
            return client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True means the process start was requested, not that the server is already listening. On
    /// failure, error holds the exception message.
    /// </summary>
    public static bool TryLaunchServer(string executablePath, int port, bool elevated, out string? error)
    {
        error = null;
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = $"--server --startminimized --server-port {port}",
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                UseShellExecute = true
            };
            // The "runas" verb needs UseShellExecute set to true, as it is above.
            if (elevated) info.Verb = "runas";
            // Process.Start can return null; the handle is released at once while the launched
            // program keeps running.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Search order: the configured path, then four fixed install folders. Next come folders
    /// matching OpenRGB* in Downloads, Desktop and Documents, plus their direct subfolders, for
    /// example Downloads\OpenRGB_x\sub\OpenRGB.exe. The path of a running process comes last.
    /// </summary>
    private static IEnumerable<string> Candidates(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
            yield return configuredPath.Trim();

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(programFiles, "OpenRGB", ExecutableName);
        yield return Path.Combine(programFilesX86, "OpenRGB", ExecutableName);
        yield return Path.Combine(localApp, "Programs", "OpenRGB", ExecutableName);
        yield return Path.Combine(localApp, "OpenRGB", ExecutableName);

        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads",
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        ];
        foreach (var root in roots)
        {
            foreach (var folder in SafeDirectories(root, "OpenRGB*"))
            {
                yield return Path.Combine(folder, ExecutableName);
                foreach (var child in SafeDirectories(folder, "*"))
                    yield return Path.Combine(child, ExecutableName);
            }
        }

        var running = RunningExecutablePath();
        if (running is not null) yield return running;
    }

    /// <summary>
    /// A missing root or an access error yields an empty array, so the search continues with the
    /// next root.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string root, string pattern)
    {
        try
        {
            return Directory.Exists(root) ? Directory.GetDirectories(root, pattern) : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the first OpenRGB process whose main module path can be read, or null.
    /// </summary>
    private static string? RunningExecutablePath()
    {
        try
        {
            foreach (var process in Process.GetProcessesByName("OpenRGB"))
            {
                using (process)
                {
                    try
                    {
                        var path = process.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(path)) return path;
                    }
                    catch
                    {
                        // Other-user and elevated processes can deny path access.
                    }
                }
            }
        }
        catch
        {
            // Process enumeration failures are non-fatal.
        }

        return null;
    }
}
