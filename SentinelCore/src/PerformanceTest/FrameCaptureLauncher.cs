/*
 * Abstracts starting an external frame capture program and ending its named session; the stream
 * variant also passes each output line to a callback. Both return a disposable process handle that
 * can be polled, waited on with a timeout, or killed.
 */
using System.Collections.Generic;

namespace Sentinel.Core.PerformanceTest {
    public interface IFrameCaptureLauncher {
        IFrameCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments);
        void TerminateSession(string executablePath, string sessionName);
    }

    public interface IFrameCaptureProcess : System.IDisposable {
        bool HasExited { get; }

        bool WaitForExit(System.TimeSpan timeout);

        void Kill();
    }

    public interface IFrameStreamLauncher {
        IFrameCaptureProcess Start(
            string executablePath,
            IReadOnlyList<string> arguments,
            System.Action<string> onLine);

        void TerminateSession(string executablePath, string sessionName);
    }
}
