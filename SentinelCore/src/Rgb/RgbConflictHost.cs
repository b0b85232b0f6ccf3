/*
 * Talks to the operating system for RGB conflict handling, listing and killing processes through
 * Process and managing Windows services through ServiceController. Each call opens its own handle
 * and disposes it before returning. Most failures come back as false or a default state rather
 * than an exception. Service stop and start waits are bounded by ServiceTimeout.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace Sentinel.Core.Rgb;

public readonly record struct RgbProcessInfo(int Id, string Name);

/// <summary>Production <see cref="IRgbConflictHost"/>: enumerates and kills
/// processes, and reads / stops / restarts Windows services.</summary>
public sealed class RgbConflictHost : IRgbConflictHost
{
    /// <summary>
    /// A wait that exceeds this throws, and the caller reports it as failure.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(10);

    public IReadOnlyList<RgbProcessInfo> ListProcesses()
    {
        var result = new List<RgbProcessInfo>();
        // Each Process is disposed whether or not its name could be read; processes that exit or
        // deny access during the scan are left out.
        foreach (var process in Process.GetProcesses())
        {
            try { result.Add(new RgbProcessInfo(process.Id, process.ProcessName)); }
            catch { // access denied / gone — skip
            } finally { process.Dispose(); }
        }
        return result;
    }

    public bool KillProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Kills the whole process tree; true is returned even if the process has not exited
            // within the 3 s wait.
            process.Kill(true);
            process.WaitForExit(3000);
            return true;
        }
        catch
        {
            // already exited or access denied
            return false;
        }
    }

    public RgbServiceState GetServiceState(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            // Only Running and Stopped are told apart; pending and paused states map to Other.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => RgbServiceState.Running,
                ServiceControllerStatus.Stopped => RgbServiceState.Stopped,
                _ => RgbServiceState.Other
            };
        }
        catch (InvalidOperationException)
        {
            // An unknown service name surfaces as InvalidOperationException; other exceptions are
            // not caught here.
            return RgbServiceState.NotFound;
        }
    }

    public bool IsServiceDisabled(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            return controller.StartType == ServiceStartMode.Disabled;
        }
        catch
        {
            // Any failure, including a missing service, counts as disabled.
            return true;
        }
    }

    public bool StopService(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }

            // A stop already in progress is waited for, not requested again.
            if (controller.Status != ServiceControllerStatus.StopPending)
            {
                controller.Stop();
            }

            controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool StartService(string serviceName, bool waitUntilRunning = true)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            controller.Start();
            // With waitUntilRunning false, true means only that Start did not throw.
            if (waitUntilRunning)
            {
                controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

}
