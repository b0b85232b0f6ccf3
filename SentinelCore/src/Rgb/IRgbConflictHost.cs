/*
 * Abstracts the process and Windows service operations used to handle programs that compete for
 * lighting control.
 */
using System.Collections.Generic;
using System.ServiceProcess;

namespace Sentinel.Core.Rgb
{
    /// <summary>
    /// Unavailable is an alias of NotFound, so the two compare equal and share one value.
    /// </summary>
    public enum RgbServiceState { NotFound, Stopped, Running, Other, Unavailable = NotFound }

    public interface IRgbConflictHost
    {
        IReadOnlyList<RgbProcessInfo> ListProcesses();
        bool KillProcess(int processId);

        RgbServiceState GetServiceState(string serviceName);
        bool IsServiceDisabled(string serviceName);
        bool StopService(string serviceName);
        bool StartService(string serviceName, bool waitUntilRunning = true);
    }
}
