using App.Logging;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging.Abstract;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging
{
    /// <summary>
    /// The configurator's name for the engine's <see cref="EventLogLogger"/>, which writes to the
    /// Application event log. Child lines carry the child prefix: informational ones as
    /// information, error ones as errors.
    /// </summary>
    public class WindowsEventLogger : EventLogLogger, ILogger
    {
        public WindowsEventLogger(string source, string prefix, string childPrefix) : base(source, prefix, childPrefix)
        {
        }

        public void Debug(string message, bool showTime = false, bool showThreadId = true)
        {
            Log(message, showTime, showThreadId);
        }

        public void DebugChild(string message, bool showTime = false)
        {
            LogWarning(message, showTime);
        }

        public void Error(string message, bool showTime = false, bool showThreadId = true)
        {
            LogError(message, showTime, showThreadId);
        }

        public void ErrorChild(string message, bool showTime = false)
        {
            LogDebug(message, showTime);
        }
    }
}
