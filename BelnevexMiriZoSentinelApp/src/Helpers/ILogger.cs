namespace Belnevex.MiriZo.Sentinel.Core.BAL.Interfaces.Logging
{
    /// <summary>
    /// Logging contract of the app's engine parts. The Child methods take no thread-id flag.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message, bool showTime = false, bool showThreadId = true);

        void DebugChild(string message, bool showTime = false);

        void Error(string message, bool showTime = false, bool showThreadId = true);

        void ErrorChild(string message, bool showTime = false);
    }
}
