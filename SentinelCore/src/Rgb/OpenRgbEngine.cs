using System.Diagnostics;

namespace Sentinel.Core.Rgb;

public sealed record OpenRgbEngineResult(bool Success, OpenRgbEngineOutcome Outcome, string? Detail);

/// <summary>
/// Makes sure an OpenRGB SDK server answers on the given port: starts the located OpenRGB.exe in
/// server mode when nothing listens there, waits for it to answer, and stops it again on Dispose
/// when this instance started it.
/// </summary>
public sealed class OpenRgbEngine : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public bool StartedByThisInstance { get; private set; }

    public bool IsServerReachable(string host, int port) => OpenRgbLocator.IsServerReachable(host, port);

    public OpenRgbEngineResult EnsureStarted(string host, int port, string? configuredPath)
    {
        if (IsServerReachable(host, port))
        {
            return new(true, OpenRgbEngineOutcome.AlreadyRunning, null);
        }

        var executable = OpenRgbLocator.FindExecutable(configuredPath);
        if (executable is null)
        {
            return new(false, OpenRgbEngineOutcome.Missing, "OpenRGB est introuvable sur ce PC.");
        }

        if (!OpenRgbLocator.TryLaunchServer(executable, port, elevated: false, out var error))
        {
            return new(false, OpenRgbEngineOutcome.StartFailed, error);
        }

        var deadline = DateTime.UtcNow + StartTimeout;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(PollInterval);
            if (IsServerReachable(host, port))
            {
                StartedByThisInstance = true;
                return new(true, OpenRgbEngineOutcome.Started, null);
            }
        }

        return new(false, OpenRgbEngineOutcome.NotResponding, "OpenRGB a démarré mais son serveur ne répond pas.");
    }

    public void Dispose()
    {
        if (!StartedByThisInstance)
        {
            return;
        }

        StartedByThisInstance = false;
        foreach (var process in Process.GetProcessesByName("OpenRGB"))
        {
            using (process)
            {
                try
                {
                    process.Kill(true);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                }
            }
        }
    }
}
