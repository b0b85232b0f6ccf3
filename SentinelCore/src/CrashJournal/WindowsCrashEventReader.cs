/*
 * Records holding what a Windows event read returns: restarts, bug-check reports,
 * unexpected-shutdown notices with an optional last-alive time, and other crash signals.
 */
namespace Sentinel.Core.CrashJournal
{
    public sealed record UnexpectedShutdownNoticeEvent(DateTime TimeUtc, DateTime? LastAliveUtc);

    public sealed record WindowsCrashEvidence(
        IReadOnlyList<KernelPowerRestartEvent> Restarts,
        IReadOnlyList<BugCheckReportEvent> BugChecks,
        IReadOnlyList<UnexpectedShutdownNoticeEvent> Notices,
        IReadOnlyList<CrashSignal> Signals)
    {
        /// <summary>
        /// A shared instance with four empty lists.
        /// </summary>
        public static WindowsCrashEvidence Empty { get; } = new(
            Array.Empty<KernelPowerRestartEvent>(),
            Array.Empty<BugCheckReportEvent>(),
            Array.Empty<UnexpectedShutdownNoticeEvent>(),
            Array.Empty<CrashSignal>());
    }
}
