using App.Logging;

namespace Monitoring
{
    /// <summary>
    /// The service's name for the engine's <see cref="EventLogLogger"/>, which writes to the
    /// Application event log under the given source.
    /// </summary>
    public class EventLogger : EventLogLogger, ILogger
    {
        public EventLogger(string source, string formattedName, string shortName) : base(source, formattedName, shortName)
        {
        }

        public void Info(string message, bool isInformational, bool includeMessageHeader)
        {
            Log(message, isInformational, includeMessageHeader);
        }

        public void Fatal(string message, bool isInformational, bool includeMessageHeader)
        {
            LogError(message, isInformational, includeMessageHeader);
        }
    }
}
