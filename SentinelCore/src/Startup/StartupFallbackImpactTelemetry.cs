using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sentinel.Core.Startup;

/// <summary>
/// Second source of startup impact, asked when no StartupInfo log entry matches: a running process of
/// the entry's executable, with the processor time and the disk bytes read and written since it
/// started, classified as a logged entry is. An entry whose executable does not run, or whose process
/// cannot be read, stays without a measurement (its impact is shown as unknown).
/// </summary>
internal static class StartupFallbackImpactTelemetry
{
    public static StartupImpactMeasurement? Resolve(string executablePath, string command)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase)) continue;

                    var milliseconds = process.TotalProcessorTime.TotalMilliseconds;
                    var diskBytes = ReadDiskBytes(process);
                    return new StartupImpactMeasurement(
                        StartupImpactPolicy.Classify(milliseconds, diskBytes), milliseconds, diskBytes, DateTime.Now);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
                                                      or NotSupportedException or UnauthorizedAccessException)
                {
                    // Other users' and elevated processes deny access, and a process can end while it is read.
                }
            }
        }

        return null;
    }

    /// <summary>The process's I/O counters; where they cannot be read, the processor time alone is measured.</summary>
    private static long ReadDiskBytes(Process process)
    {
        try
        {
            return GetProcessIoCounters(process.Handle, out var counters)
                ? (long)(counters.ReadTransferCount + counters.WriteTransferCount)
                : 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount;
        public ulong WriteOperationCount;
        public ulong OtherOperationCount;
        public ulong ReadTransferCount;
        public ulong WriteTransferCount;
        public ulong OtherTransferCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
}
