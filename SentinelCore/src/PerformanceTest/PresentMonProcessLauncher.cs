using System.ComponentModel;
using System.Diagnostics;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Runs the bundled capture binary as a hidden child process, each argument passed on its own. A
/// capture still running when its handle is disposed is ended with it.
/// </summary>
public sealed class PresentMonProcessLauncher : IFrameCaptureLauncher
{
    private static readonly TimeSpan TerminateTimeout = TimeSpan.FromSeconds(5);

    public IFrameCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments)
    {
        var info = new ProcessStartInfo(executablePath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return new CaptureProcess(Process.Start(info) ?? throw new InvalidOperationException("Processus de capture non demarre."));
    }

    public void TerminateSession(string executablePath, string sessionName)
    {
        using var process = Start(executablePath, PresentMonCommandLine.BuildTerminate(sessionName));
        process.WaitForExit(TerminateTimeout);
    }

    private sealed class CaptureProcess(Process process) : IFrameCaptureProcess
    {
        public bool HasExited => process.HasExited;

        public bool WaitForExit(TimeSpan timeout) => process.WaitForExit(timeout);

        public void Kill() => process.Kill(entireProcessTree: true);

        public void Dispose()
        {
            try
            {
                if (!process.HasExited) Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
            }
            process.Dispose();
        }
    }
}
