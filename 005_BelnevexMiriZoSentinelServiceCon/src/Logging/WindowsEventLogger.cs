using System;
using System.Diagnostics;
using System.Threading;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging.Abstract;

namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging
{
    /// <summary>
    /// Writes to the Application event log under the given source. Child lines carry the child
    /// prefix instead of the main one.
    /// </summary>
    public class WindowsEventLogger : ILogger
    {
        private readonly string _source;
        private readonly string _prefix;
        private readonly string _childPrefix;

        public WindowsEventLogger(string source, string prefix, string childPrefix)
        {
            _source = source;
            _prefix = prefix;
            _childPrefix = childPrefix;
        }

        public void Debug(string message, bool showTime = false, bool showThreadId = true)
        {
            Write(Format(_prefix, message, showTime, showThreadId), EventLogEntryType.Information);
        }

        public void DebugChild(string message, bool showTime = false)
        {
            Write(Format(_childPrefix, message, showTime, false), EventLogEntryType.Information);
        }

        public void Error(string message, bool showTime = false, bool showThreadId = true)
        {
            Write(Format(_prefix, message, showTime, showThreadId), EventLogEntryType.Error);
        }

        public void ErrorChild(string message, bool showTime = false)
        {
            Write(Format(_childPrefix, message, showTime, false), EventLogEntryType.Error);
        }

        private static string Format(string prefix, string message, bool showTime, bool showThreadId)
        {
            return (showThreadId ? string.Format("[Thread Id: {0}] ", Thread.CurrentThread.ManagedThreadId) : "")
                   + (showTime ? string.Format("[{0}] ", DateTime.Now) : "") + prefix + message;
        }

        private void Write(string text, EventLogEntryType type)
        {
            using (var eventLog = new EventLog("Application") { Source = _source })
            {
                eventLog.WriteEntry(text, type);
            }
        }
    }
}
