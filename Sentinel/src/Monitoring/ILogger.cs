using App.Logging;

namespace Monitoring
{
    /// <summary>
    /// The service's logger: the engine's log writer, with information and fatal lines.
    /// </summary>
    public interface ILogger : ILogWriter
    {
        void Info(string message, bool isInformational, bool includeMessageHeader);

        void Fatal(string message, bool isInformational, bool includeMessageHeader);
    }
}
