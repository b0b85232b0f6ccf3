using System.ServiceProcess;

namespace Monitoring
{
    /// <summary>
    /// Runs the service under the Windows service manager.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new LoggingService());
        }
    }
}
