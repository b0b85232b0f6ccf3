/*
 * Declares a logging contract with debug and error levels, each in a plain form and a child form
 * that lacks the thread-id option.
 */
namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging.Abstract
{
    public interface ILogger
    {
        void Debug(string message, bool showTime = false, bool showThreadId = true);

        void DebugChild(string message, bool showTime = false);

        void Error(string message, bool showTime = false, bool showThreadId = true);

        void ErrorChild(string message, bool showTime = false);
    }
}
