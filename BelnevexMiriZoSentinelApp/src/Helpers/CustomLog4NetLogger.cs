/*
 * Adapts log4net to the core ILogger interface. Every instance writes to one static log4net logger
 * and puts a tag and a space before each message. The plain methods use the main prefix and the
 * Child methods use the child prefix. The time and thread-id flags do not change the output.
 */
using log4net;
using Belnevex.MiriZo.Sentinel.Core.BAL.Interfaces.Logging;

namespace Belnevex.MiriZo.Sentinel.App.Helpers
{
    public class CustomLog4NetLogger : ILogger
    {
        /// <summary>
        /// Shared by every instance, so only the prefix tells their output apart.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("");
        private readonly string _prefix;
        private readonly string _childPrefix;

        public CustomLog4NetLogger(string prefix, string childPrefix)
        {
            _prefix = prefix;
            _childPrefix = childPrefix;
        }

        /// <summary>
        /// Single-tag form, in which child messages carry the same prefix as normal ones.
        /// </summary>
        public CustomLog4NetLogger(string prefix) : this(prefix, prefix)
        {
        }

        public void Debug(string message, bool showTime = false, bool showThreadId = true)
        {
            Log.Debug(_prefix + " " + message);
        }

        public void DebugChild(string message, bool showTime = false)
        {
            Log.Debug(_childPrefix + " " + message);

        }

        public void Error(string message, bool showTime = false, bool showThreadId = true)
        {
            Log.Error(_prefix + " " + message);
        }

        public void ErrorChild(string message, bool showTime = false)
        {
            Log.Error(_childPrefix + " " + message);
        }
    }
}
