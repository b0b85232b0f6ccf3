/*
 * Collects event-log evidence of unexpected shutdowns between two instants: Kernel-Power 41
 * restarts, bug check reports from system error reporting, EventLog 6008 shutdown notices, and one
 * merged list of WHEA-Logger, display and live kernel event signals. Each category runs its own
 * XPath query built by Filter. Query reads up to MaximumEventsPerQuery events as XML and swallows
 * read failures, so a missing or unreadable log contributes nothing. Helpers pull the time, record
 * id, event id and named EventData values, falling back to MinValue, zero or null when text does
 * not parse. Each list is sorted by time before being returned.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Sentinel.Core.CrashJournal;

/// <summary>
/// Reads Windows event log events relevant to unexpected shutdowns through the built-in
/// <see cref="EventLogReader"/>. Requires read permission to the <c>System</c> and
/// <c>Application</c> logs (elevation or Event Log Readers membership). Individual unreadable
/// events are skipped instead of failing the whole read.
/// </summary>
public sealed class WindowsEventLogCrashSource : IWindowsCrashEventSource
{
    private static readonly XNamespace EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
    private static readonly string[] DisplayDriverProviders = { "nvlddmkm", "amdkmdag", "amdkmpag" };
    /// <summary>
    /// Matches a leading hex code and a parenthesised parameter list; text after the closing
    /// parenthesis is ignored. For example, "0x1a (0x1, 0x2)" captures code "1a" and parameters
    /// "0x1, 0x2".
    /// </summary>
    private static readonly Regex BugCheckSummary = new(
        @"^\s*0x(?<code>[0-9a-fA-F]+)\s*\((?<parameters>[^)]*)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Maximum number of events returned per query.</summary>
    private const int MaximumEventsPerQuery = 3000;

    /// <inheritdoc />
    public WindowsCrashEvidence Read(DateTime sinceUtc, DateTime untilUtc)
    {
        // Non-Windows hosts and empty or reversed ranges return Empty without querying.
        if (!OperatingSystem.IsWindows() || untilUtc <= sinceUtc)
        {
            return WindowsCrashEvidence.Empty;
        }

        // The XPath time filter compares against UTC, so both bounds are converted first.
        DateTime since = EnsureUtc(sinceUtc);
        DateTime until = EnsureUtc(untilUtc);

        var restarts = new List<KernelPowerRestartEvent>();
        foreach (XElement element in Query("System",
                     Filter("Microsoft-Windows-Kernel-Power", "EventID=41", since, until)))
        {
            Dictionary<string, string> data = DataOf(element);
            // A missing or non-numeric BugcheckCode becomes 0; the long-press flag is true only
            // for the text "true" in any case.
            uint parameter = ParseUnsigned(data, "BugcheckCode");
            bool longPress = string.Equals(Value(data, "LongPowerButtonPressDetected"), "true", StringComparison.OrdinalIgnoreCase);
            restarts.Add(new KernelPowerRestartEvent(TimeOf(element), RecordIdOf(element), parameter, longPress));
        }

        var bugChecks = new List<BugCheckReportEvent>();
        foreach (XElement element in Query("System",
                     Filter("Microsoft-Windows-WER-SystemErrorReporting", "EventID=1001", since, until)))
        {
            Dictionary<string, string> data = DataOf(element);
            // Events whose param1 does not match the pattern, or whose code overflows uint, are
            // dropped; for "0x1a (...)" the code parses to 26.
            Match match = BugCheckSummary.Match(Value(data, "param1") ?? string.Empty);
            if (!match.Success || !uint.TryParse(match.Groups["code"].Value, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out uint code))
            {
                continue;
            }

            string? path = Value(data, "param2");
            // param2 is kept as a minidump path only if it contains a backslash, and is then
            // trimmed; otherwise it is null.
            string? minidumpPath = path is not null && path.Contains('\\') ? path.Trim() : null;
            bugChecks.Add(new BugCheckReportEvent(TimeOf(element), code,
                match.Groups["parameters"].Value.Trim(), minidumpPath));
        }

        var shutdownNotices = new List<UnexpectedShutdownNoticeEvent>();
        foreach (XElement element in Query("System", Filter("EventLog", "EventID=6008", since, until)))
        {
            // LastAliveOf yields null when the Binary payload is missing or invalid, so such
            // notices carry no last-alive time.
            shutdownNotices.Add(new UnexpectedShutdownNoticeEvent(TimeOf(element), LastAliveOf(element)));
        }

        var signals = new List<CrashSignal>();
        foreach (XElement element in Query("System",
                     Filter("Microsoft-Windows-WHEA-Logger", "(Level=1 or Level=2 or Level=3)", since, until)))
        {
            signals.Add(new CrashSignal(TimeOf(element), CrashSignalKind.Whea,
                "WHEA " + EventIdOf(element).ToString(CultureInfo.InvariantCulture)));
        }

        foreach (XElement element in Query("System", Filter("Display", "EventID=4101", since, until)))
        {
            signals.Add(new CrashSignal(TimeOf(element), CrashSignalKind.DisplayDriverReset, "Display 4101"));
        }

        // Each listed provider gets its own query, and so its own cap of MaximumEventsPerQuery;
        // the signal text is the provider name plus the event id.
        foreach (string provider in DisplayDriverProviders)
        {
            foreach (XElement element in Query("System",
                         Filter(provider, "(Level=1 or Level=2 or Level=3)", since, until)))
            {
                signals.Add(new CrashSignal(TimeOf(element), CrashSignalKind.DisplayDriverReset,
                    provider + " " + EventIdOf(element).ToString(CultureInfo.InvariantCulture)));
            }
        }

        foreach (XElement element in Query("Application",
                     Filter("Windows Error Reporting", "EventID=1001", since, until)))
        {
            Dictionary<string, string> data = DataOf(element);
            // Only reports whose EventName is exactly LiveKernelEvent (case-sensitive) become
            // signals; P1 is appended as-is after "0x", or "?" if absent.
            if (string.Equals(Value(data, "EventName"), "LiveKernelEvent", StringComparison.Ordinal))
            {
                signals.Add(new CrashSignal(TimeOf(element), CrashSignalKind.LiveKernelEvent,
                    "LiveKernelEvent 0x" + (Value(data, "P1") ?? "?")));
            }
        }

        // OrderBy is stable, so events with equal times keep query order, and events whose time
        // failed to parse (MinValue) sort first.
        return new WindowsCrashEvidence(
            restarts.OrderBy(value => value.TimeUtc).ToArray(),
            bugChecks.OrderBy(value => value.TimeUtc).ToArray(),
            shutdownNotices.OrderBy(value => value.TimeUtc).ToArray(),
            signals.OrderBy(value => value.TimeUtc).ToArray());
    }

    private static string Filter(string provider, string condition, DateTime sinceUtc, DateTime untilUtc)
    {
        // Both time bounds are inclusive, so an event stamped exactly at since or until is
        // returned.
        return "*[System[Provider[@Name='" + provider + "'] and " + condition +
            " and TimeCreated[@SystemTime>='" + FormatXPathTime(sinceUtc) +
            "' and @SystemTime<='" + FormatXPathTime(untilUtc) + "']]]";
    }

    private static string FormatXPathTime(DateTime utc)
    {
        // Millisecond precision with a Z suffix; no conversion happens here, so the input must
        // already be UTC.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    private static List<XElement> Query(string log, string xpath)
    {
        var elements = new List<XElement>();
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath);
            using var reader = new EventLogReader(query);
            // The cap applies per query; once reached, the remaining matching events are not read.
            while (elements.Count < MaximumEventsPerQuery)
            {
                using EventRecord? record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                try
                {
                    // Each record is disposed at the end of its loop iteration, after conversion
                    // to XML.
                    elements.Add(XElement.Parse(record.ToXml()));
                }
                catch (Exception exception) when (exception is EventLogException or System.Xml.XmlException)
                {
                    // Skip individual unreadable events.
                }
            }
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException
            or InvalidOperationException or IOException)
        {
            // The log channel is unreadable or missing; the detector sees no evidence.
        }

        return elements;
    }

    private static DateTime TimeOf(XElement element)
    {
        // Any missing element or attribute gives null text, which TryParse rejects.
        string? text = element.Element(EventNamespace + "System")
            ?.Element(EventNamespace + "TimeCreated")
            ?.Attribute("SystemTime")
            ?.Value;
        // AssumeUniversal with AdjustToUniversal yields a Utc-kind value; unparseable text yields
        // MinValue.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value)
            ? value
            : DateTime.MinValue;
    }

    private static long RecordIdOf(XElement element)
    {
        string? text = element.Element(EventNamespace + "System")?.Element(EventNamespace + "EventRecordID")?.Value;
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
    }

    private static int EventIdOf(XElement element)
    {
        string? text = element.Element(EventNamespace + "System")?.Element(EventNamespace + "EventID")?.Value;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
    }

    private static Dictionary<string, string> DataOf(XElement element)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Data elements without a Name are skipped, and a repeated name keeps its last value.
        foreach (XElement data in element.Element(EventNamespace + "EventData")?
                     .Elements(EventNamespace + "Data") ?? Array.Empty<XElement>())
        {
            string? name = data.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(name))
            {
                values[name] = data.Value;
            }
        }

        return values;
    }

    private static string? Value(Dictionary<string, string> data, string name)
    {
        return data.TryGetValue(name, out string? value) ? value : null;
    }

    private static uint ParseUnsigned(Dictionary<string, string> data, string name)
    {
        string? text = Value(data, name);
        return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value) ? value : 0u;
    }

    /// <summary>
    /// Last alive time from the Event ID 6008 <c>Binary</c> payload: a 16-byte SYSTEMTIME
    /// (eight little-endian 16-bit fields) in local time with millisecond resolution.
    /// </summary>
    internal static DateTime? LastAliveOf(XElement element)
    {
        string? hex = element.Element(EventNamespace + "EventData")?
            .Element(EventNamespace + "Binary")?.Value;
        return ParseSystemTime(hex);
    }

    /// <summary>
    /// Converts a hexadecimal SYSTEMTIME payload to UTC; returns null for invalid input.
    /// Fields: year, month, weekday, day, hour, minute, second, milliseconds (little endian).
    /// </summary>
    internal static DateTime? ParseSystemTime(string? hex)
    {
        // A SYSTEMTIME is 16 bytes, or 32 hex characters; longer payloads use only the first 32.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length < 32)
        {
            return null;
        }

        try
        {
            byte[] bytes = Convert.FromHexString(hex.AsSpan(0, 32));

            // Little-endian 16-bit field: low byte first, so bytes 0C 00 give 12.
            int Word(int index) => bytes[index * 2] | (bytes[index * 2 + 1] << 8);

            // Word(2), the weekday, is skipped because DateTime derives it; out-of-range fields
            // throw ArgumentOutOfRangeException, which is caught below and returns null.
            var local = new DateTime(Word(0), Word(1), Word(3), Word(4), Word(5), Word(6), Word(7), DateTimeKind.Local);
            // Converted using the local time zone of the machine running this code.
            return local.ToUniversalTime();
        }
        catch (Exception exception) when (exception is FormatException or ArgumentOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private static DateTime EnsureUtc(DateTime value)
    {
        // Unspecified kind is treated as already UTC and only relabelled, not shifted.
        return value.Kind == DateTimeKind.Utc
            ? value
            : value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
