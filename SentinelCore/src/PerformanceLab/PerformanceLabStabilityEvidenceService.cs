/*
 * Reads Windows System and Application log entries through WMI for a time window and turns
 * selected ones into stability signals. The WMI reader formats the window as local DMTF timestamps
 * for the query, filters each returned entry again in UTC and sorts the results by time. The
 * service calls the reader, classifies each event by log, source, event code and message, and
 * wraps the matches in a summary. If the reader throws, the summary is marked as having no
 * evidence and carries the error text. The workload name is used only to classify crashes and
 * hangs.
 */
using System.Globalization;
using System.Management;

namespace Sentinel.Core.PerformanceLab
{
    /// <summary>
    /// One classified log event. Collect copies the event's message into Description.
    /// </summary>
    public sealed record PerformanceLabStabilitySignal(
        DateTime TimestampUtc,
        PerformanceLabStabilitySignalKind Kind,
        string LogName,
        string SourceName,
        uint EventCode,
        string Description);

    /// <summary>
    /// EvidenceAvailable is false only when the reader threw. FailureObserved is true when at least
    /// one signal matched. SinceUtc and UntilUtc echo Collect's arguments as passed, not
    /// normalized.
    /// </summary>
    public sealed record PerformanceLabStabilityEvidenceSummary(
        DateTime SinceUtc,
        DateTime UntilUtc,
        bool EvidenceAvailable,
        bool FailureObserved,
        IReadOnlyList<PerformanceLabStabilitySignal> Signals,
        string Source,
        string Reason,
        string? Error = null);

    public sealed record PerformanceLabWindowsEvent(
        DateTime TimestampUtc,
        string LogName,
        string SourceName,
        uint EventCode,
        string EventType,
        string Message);

    internal sealed class WmiPerformanceLabWindowsEventReader : IPerformanceLabWindowsEventReader
    {
        public IReadOnlyList<PerformanceLabWindowsEvent> Read(DateTime sinceUtc, DateTime untilUtc)
        {
            // Unspecified values are taken as UTC, so both bounds compare consistently with the
            // UTC timestamps checked later.
            var startUtc = NormalizeUtc(sinceUtc);
            var endUtc = NormalizeUtc(untilUtc);
            // The bounds are converted to local time before DMTF formatting, so the query text
            // carries local clock values.
            var startLocal = ManagementDateTimeConverter.ToDmtfDateTime(startUtc.ToLocalTime());
            var endLocal = ManagementDateTimeConverter.ToDmtfDateTime(endUtc.ToLocalTime());
            using var query = new ManagementObjectSearcher(
                "SELECT Logfile, SourceName, EventCode, Type, TimeGenerated, Message FROM Win32_NTLogEvent WHERE (Logfile='System' OR Logfile='Application') AND TimeGenerated >= '" +
                startLocal + "' AND TimeGenerated <= '" + endLocal + "'");

            using var collection = query.Get();
            var events = new List<PerformanceLabWindowsEvent>();

            foreach (ManagementObject item in collection)
            {
                using (item)
                {
                    // Entries without a generation time cannot be placed in the window and are
                    // skipped.
                    var rawTimestamp = item["TimeGenerated"] as string;
                    if (string.IsNullOrWhiteSpace(rawTimestamp))
                    {
                        continue;
                    }

                    // The inclusive UTC check is repeated here so that only entries inside the
                    // requested window are kept, whatever the string comparison in the query
                    // returned.
                    var timestampUtc = ManagementDateTimeConverter.ToDateTime(rawTimestamp).ToUniversalTime();
                    if (timestampUtc < startUtc || timestampUtc > endUtc)
                    {
                        continue;
                    }

                    // Any conversion failure here propagates out of Read, where Collect turns it
                    // into an unavailable summary.
                    events.Add(new PerformanceLabWindowsEvent(
                        timestampUtc,
                        Convert.ToString(item["Logfile"], CultureInfo.InvariantCulture) ?? string.Empty,
                        Convert.ToString(item["SourceName"], CultureInfo.InvariantCulture) ?? string.Empty,
                        Convert.ToUInt32(item["EventCode"], CultureInfo.InvariantCulture),
                        Convert.ToString(item["Type"], CultureInfo.InvariantCulture) ?? string.Empty,
                        Convert.ToString(item["Message"], CultureInfo.InvariantCulture) ?? string.Empty));
                }
            }

            // Signals built from this list keep its ascending time order.
            return events.OrderBy(value => value.TimestampUtc).ToArray();
        }

        /// <summary>
        /// For example, 10:00 with Unspecified kind stays 10:00 UTC, while a Local value is shifted
        /// by the machine's offset.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }
    }

    /// <summary>
    /// Stability evidence from the Windows System and Application logs: hardware errors (WHEA), display
    /// driver resets, unexpected power loss, bug checks, live kernel events, and a crash or hang of the
    /// named workload. Any such event in the window is a failure; a log that cannot be read leaves the
    /// evidence unavailable.
    /// </summary>
    public sealed class PerformanceLabStabilityEvidenceService : IPerformanceLabStabilitySource
    {
        private const string SourceName = "WMI Win32_NTLogEvent";
        private readonly IPerformanceLabWindowsEventReader _reader;

        public PerformanceLabStabilityEvidenceService()
            : this(new WmiPerformanceLabWindowsEventReader())
        {
        }

        /// <summary>
        /// Lets a different event reader be supplied in place of the WMI one.
        /// </summary>
        internal PerformanceLabStabilityEvidenceService(IPerformanceLabWindowsEventReader reader)
            => _reader = reader ?? throw new ArgumentNullException(nameof(reader));

        public PerformanceLabStabilityEvidenceSummary Collect(DateTime sinceUtc, DateTime untilUtc, string? workloadExecutableName = null)
        {
            IReadOnlyList<PerformanceLabWindowsEvent> events;
            try
            {
                events = _reader.Read(sinceUtc, untilUtc);
            }
            catch (Exception ex)
            {
                // Reports the innermost exception, formatted in Error as "TypeName: message".
                var root = ex.GetBaseException();
                return new(sinceUtc, untilUtc, false, false, Array.Empty<PerformanceLabStabilitySignal>(), SourceName,
                    "Journaux Windows illisibles : preuve de stabilite indisponible.", $"{root.GetType().Name}: {root.Message}");
            }

            // A blank or whitespace name becomes null, and then crash and hang events never match.
            var workload = string.IsNullOrWhiteSpace(workloadExecutableName) ? null : workloadExecutableName.Trim();
            var signals = events
                .Select(entry => (Entry: entry, Kind: Classify(entry, workload)))
                .Where(value => value.Kind is not null)
                .Select(value => new PerformanceLabStabilitySignal(value.Entry.TimestampUtc, value.Kind!.Value, value.Entry.LogName,
                    value.Entry.SourceName, value.Entry.EventCode, value.Entry.Message))
                .ToArray();
            // The reason lists distinct kinds in order of first appearance. For example, two WHEA
            // errors and then a bug check give "3 evenement(s)…: WheaHardwareError, BugCheck."
            return new(sinceUtc, untilUtc, true, signals.Length > 0, signals, SourceName, signals.Length == 0
                ? "Aucun evenement d'instabilite dans les journaux Windows pendant la fenetre."
                : $"{signals.Length} evenement(s) d'instabilite Windows : " + string.Join(", ", signals.Select(signal => signal.Kind).Distinct()) + ".");
        }

        /// <summary>
        /// The first rule that matches decides the kind, and null means the event is ignored. Log
        /// and source names are compared case-insensitively.
        /// </summary>
        private static PerformanceLabStabilitySignalKind? Classify(PerformanceLabWindowsEvent entry, string? workload)
        {
            bool Is(string log, string source) => entry.LogName.Equals(log, StringComparison.OrdinalIgnoreCase)
                && entry.SourceName.Equals(source, StringComparison.OrdinalIgnoreCase);
            // This is a case-insensitive substring match on the message, so "game.exe" matches any
            // message containing that text.
            bool NamesWorkload() => workload is not null && entry.Message.Contains(workload, StringComparison.OrdinalIgnoreCase);

            if (Is("System", "Microsoft-Windows-WHEA-Logger")) return PerformanceLabStabilitySignalKind.WheaHardwareError;
            if (Is("System", "Display") && entry.EventCode == 4101) return PerformanceLabStabilitySignalKind.DisplayDriverRecovery;
            if (Is("System", "Microsoft-Windows-Kernel-Power") && entry.EventCode == 41) return PerformanceLabStabilitySignalKind.KernelPowerFailure;
            // A bug check is accepted from either source, provided the event code is 1001.
            if ((Is("System", "Microsoft-Windows-WER-SystemErrorReporting") || Is("System", "BugCheck")) && entry.EventCode == 1001)
                return PerformanceLabStabilitySignalKind.BugCheck;
            // Live kernel events are recognized by message text alone, with any event code.
            if (Is("Application", "Windows Error Reporting") && entry.Message.Contains("LiveKernelEvent", StringComparison.OrdinalIgnoreCase))
                return PerformanceLabStabilitySignalKind.LiveKernelEvent;
            if (Is("Application", "Application Error") && entry.EventCode == 1000 && NamesWorkload()) return PerformanceLabStabilitySignalKind.WorkloadCrash;
            if (Is("Application", "Application Hang") && entry.EventCode == 1002 && NamesWorkload()) return PerformanceLabStabilitySignalKind.WorkloadHang;
            return null;
        }
    }
}
