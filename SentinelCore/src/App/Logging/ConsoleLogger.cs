/*
 * Writes log lines to standard output, building each one from an optional thread-and-time header,
 * one of two prefixes given at construction, and the caller's text. Log and LogError format
 * identically with MessagePrefix, while LogWarning and LogDebug always include the thread header
 * and use AlternatePrefix. Every method ends in the single Console.WriteLine call in
 * SendToConsole.
 */
using System;
using System.Threading;

namespace App.Logging
{
    public class ConsoleLogger : ILogWriter
    {
        #region Fields

        private readonly string SourceName;
        private readonly string MessagePrefix;
        private readonly string AlternatePrefix;

        #endregion
        #region Constructors

        public ConsoleLogger(string SourceName, string MessagePrefix, string AlternatePrefix)
        {
            this.SourceName = SourceName;
            this.MessagePrefix = MessagePrefix;
            this.AlternatePrefix = AlternatePrefix;
        }

        #endregion
        #region Public Methods

        public void Log(string Text, bool IsInformational = false, bool IncludeMessageHeader = true)
        {
            // With MessagePrefix "App: ", Log("ready", true) gives "[Thread Id: 4] [timestamp]
            // App: ready". With IncludeMessageHeader false the thread id is dropped, but the
            // timestamp still appears when IsInformational is true.
            string finalText = (IncludeMessageHeader) ? string.Format("[Thread Id: {0}] {1}{2}{3}", Thread.CurrentThread.ManagedThreadId, FormatInformational(IsInformational), this.MessagePrefix, Text) : FormatInformational(IsInformational) + this.MessagePrefix + Text;
            SendToConsole(finalText);
        }

        public void LogWarning(string Text, bool IsInformational = false)
        {
            SendToConsole(string.Format("[Thread Id: {0}] {1}{2}{3}", Thread.CurrentThread.ManagedThreadId, FormatInformational(IsInformational), this.AlternatePrefix, Text));
        }

        public void LogError(string Text, bool IsInformational = false, bool IncludeMessageHeader = true)
        {
            string finalText = (IncludeMessageHeader) ? string.Format("[Thread Id: {0}] {1}{2}{3}", Thread.CurrentThread.ManagedThreadId, FormatInformational(IsInformational), this.MessagePrefix, Text) : FormatInformational(IsInformational) + this.MessagePrefix + Text;
            SendToConsole(finalText);
        }

        public void LogDebug(string Text, bool IsInformational = false)
        {
            SendToConsole(string.Format("[Thread Id: {0}] {1}{2}{3}", Thread.CurrentThread.ManagedThreadId, FormatInformational(IsInformational), this.AlternatePrefix, Text));
        }

        #endregion
        #region Helper Methods

        private void SendToConsole(string text)
        {
            Console.WriteLine(text);
        }

        private string FormatInformational(bool IsInformational)
        {
            // The timestamp is DateTime.Now in local time, written in the current culture's
            // default format and followed by a space so it stays apart from the prefix. False
            // yields an empty string, so callers can concatenate the result without checking it.
            return (IsInformational) ? string.Format("[{0}] ", DateTime.Now) : "";
        }

        #endregion
    }
}
