using App.Logging;
using Belnevex.MiriZo.Sentinel.Core.BAL.Interfaces.Logging;

namespace Belnevex.MiriZo.Sentinel.App.Helpers
{
    /// <summary>
    /// Hands the app's logger to the engine as its log writer: warning and debug lines go to the
    /// child methods.
    /// </summary>
    internal class LoggerLogWriter : ILogWriter
    {
        private readonly ILogger _logger;

        public LoggerLogWriter(ILogger logger)
        {
            _logger = logger;
        }

        public void Log(string message, bool silent = false, bool addTimestamp = true)
        {
            _logger.Debug(message, addTimestamp);
        }

        public void LogWarning(string message, bool silent = false)
        {
            _logger.DebugChild(message);
        }

        public void LogError(string message, bool silent = false, bool addTimestamp = true)
        {
            _logger.Error(message, addTimestamp);
        }

        public void LogDebug(string message, bool silent = false)
        {
            _logger.ErrorChild(message);
        }
    }
}
