/*
 * Writes log messages to the Windows Application event log under the source name given at
 * construction, choosing an entry type in each method. Log and LogError use a thread-id header and
 * MessagePrefix, while LogWarning and LogDebug always add the header and use AlternatePrefix.
 * Unlike the console writer, no timestamp is added.
 */
using System.Diagnostics;
using System.Threading;

namespace App.Logging
{
    public class EventLogLogger : ILogWriter
    {
        #region Fields

        private readonly string SourceName;
        private readonly string MessagePrefix;
        private readonly string AlternatePrefix;

        #endregion
        #region Constructors

        public EventLogLogger(string SourceName, string MessagePrefix, string AlternatePrefix)
        {
            this.SourceName = SourceName;
            this.MessagePrefix = MessagePrefix;
            this.AlternatePrefix = AlternatePrefix;
        }

        #endregion
        #region Public Methods

        public void Log(string Text, bool IsInformational = false, bool IncludeMessageHeader = true)
        {
            string finalText = (IncludeMessageHeader) ? string.Format("[Thread Id: {0}] {1}{2}", Thread.CurrentThread.ManagedThreadId, this.MessagePrefix, Text) : this.MessagePrefix + Text;
            SendToEventViewer(finalText, EventLogEntryType.Information);
        }

        public void LogWarning(string Text, bool IsInformational = false)
        {
            // The entry type here is Information, the same as Log, so warnings differ from plain
            // messages only by their prefix.
            SendToEventViewer(string.Format("[Thread Id: {0}] {1}{2}", Thread.CurrentThread.ManagedThreadId, this.AlternatePrefix, Text), EventLogEntryType.Information);
        }

        public void LogError(string Text, bool IsInformational = false, bool IncludeMessageHeader = true)
        {
            string finalText = (IncludeMessageHeader) ? string.Format("[Thread Id: {0}] {1}{2}", Thread.CurrentThread.ManagedThreadId, this.MessagePrefix, Text) : this.MessagePrefix + Text;
            SendToEventViewer(finalText, EventLogEntryType.Error);
        }

        public void LogDebug(string Text, bool IsInformational = false)
        {
            // Debug messages are written with the Error entry type, the same as LogError.
            SendToEventViewer(string.Format("[Thread Id: {0}] {1}{2}", Thread.CurrentThread.ManagedThreadId, this.AlternatePrefix, Text), EventLogEntryType.Error);
        }

        #endregion
        #region Helper Methods

        private void SendToEventViewer(string text, EventLogEntryType logType)
        {
            // A new EventLog object is configured on every call and nothing is cached between
            // writes, so each entry uses the SourceName fixed at construction.
            EventLog eLog = new EventLog();
            eLog.Source = this.SourceName;
            eLog.Log = "Application";
            eLog.WriteEntry(text, logType);
        }

        #endregion
    }
}
