using System.Text;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// A single frame observation read from one PresentMon CSV line.
/// </summary>
public readonly record struct StreamedFrame(
    string Application,
    int ProcessId,
    string Chain,
    double FrameMs);

/// <summary>
/// Turns individual PresentMon CSV lines into frames one at a time, with no
/// buffering and no assumption about how many will ever arrive.
///
/// This is the primitive that lets the live view work: a stream has no end
/// and cannot be parsed wholesale the way PresentMonCsvParser.Parse requires.
/// Both paths share the column lookup and the plausibility limits, so a value
/// that one of them would reject the other rejects too.
/// </summary>
public sealed class PresentMonStreamParser
{
    /// <summary>
    /// 60000 ms is one minute. This must stay equal to the file parser's limit so both paths reject
    /// the same rows.
    /// </summary>
    private const double MaximumPlausibleFrameMs = 60000;

    private int[]? _columns;

    public bool HasHeader => _columns is not null;
    public int FramesRead { get; private set; }
    public int LinesIgnored { get; private set; }

    /// <summary>
    /// Parses one CSV line. Returns true when it yields a frame, false for a
    /// blank line, a header, or anything implausible.
    /// </summary>
    public bool TryParse(string? raw, out StreamedFrame frame)
    {
        frame = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // The byte-order mark is stripped from every line, since a stream can begin mid-file.
        string[] parts = PresentMonCsvParser.Split(raw.TrimStart('\uFEFF'));
        // Unlike the file parser, a non-header first line does not end parsing. Lines keep being
        // tried as the header until one names a frame-time column. Only such misses count as
        // ignored; the header itself counts as neither read nor ignored.
        if (_columns is null)
        {
            _columns = PresentMonCsvParser.LocateColumns(parts);
            if (_columns is null)
            {
                LinesIgnored++;
            }
            return false;
        }

        int msIndex = _columns[0];
        if (msIndex >= parts.Length
            || !double.TryParse(
                parts[msIndex],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double ms)
            || !double.IsFinite(ms)
            || ms <= 0
            || ms > MaximumPlausibleFrameMs)
        {
            LinesIgnored++;
            return false;
        }

        // Missing or short columns give an empty application or chain and a process id of 0, not a
        // rejection.
        string application = _columns[1] >= 0
            && _columns[1] < parts.Length
                ? parts[_columns[1]].Trim()
                : string.Empty;
        int processId =
            _columns[2] >= 0
            && _columns[2] < parts.Length
            && int.TryParse(
                parts[_columns[2]],
                out int value)
                ? value
                : 0;
        string chain = _columns[3] >= 0
            && _columns[3] < parts.Length
                ? parts[_columns[3]].Trim()
                : string.Empty;

        frame = new StreamedFrame(application, processId, chain, ms);
        FramesRead++;
        return true;
    }
}

/// <summary>
/// PresentMon MSI is Authenticode-signed. PresentMon does not publish a file
/// hash pin for each release, so the signature chain and the expected Intel
/// publisher must both be proven before the file is trusted.
/// </summary>
public static class PresentMonTrust
{
    /// <summary>
    /// Matched as a case-insensitive substring of the signer's subject.
    /// </summary>
    public const string RequiredPublisher = "O=Intel Corporation";

    /// <summary>
    /// Both the Authenticode chain and the publisher must pass. Any exception, including an
    /// unsigned file, reads as untrusted.
    /// </summary>
    public static bool IsTrusted(string path)
    {
        try
        {
            if (!new GameMode.PawnIo.AuthenticodeSignatureVerifier(false)
                .VerifyAuthenticodeSignature(path).Trusted) return false;
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate
                    .CreateFromSignedFile(path));
            return certificate.Subject.Contains(
                RequiredPublisher,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Parses PresentMon's per-frame CSV, the "MsBetweenPresents" column that is
/// the e-sports-relevant cadence (how long the last displayed frame sat on
/// screen, which is what sets input-to-image delay and frame pacing).
///
/// Columns are located by name rather than position: PresentMon inserts and
/// reorders columns between versions.
/// </summary>
public static class PresentMonCsvParser
{
    private const double MaximumPlausibleFrameMs = 60000;
    private static readonly string[] FrameTimeColumns =
    {
        "MsBetweenPresents",
        "FrameTime",
        "CPUFrameTime",
    };
    private static readonly string[] ApplicationColumns =
    {
        "Application",
        "ProcessName",
    };

    /// <summary>
    /// Returns null when the first non-blank line is not a usable header, or when no row survives
    /// the filters. Only the process, PID and swap chain with the most frames is returned.
    /// </summary>
    public static FrameCapture? Parse(
        IEnumerable<string> lines,
        string? processName = null)
    {
        ArgumentNullException.ThrowIfNull(lines);

        int[]? columns = null;
        var byProcess = new Dictionary<
            (string Process, int Pid, string Chain), List<double>>();
        var droppedByProcess = new Dictionary<
            (string Process, int Pid, string Chain), int>();
        var applicationByProcess = new Dictionary<
            (string Process, int Pid, string Chain), string>();
        int rowsRead = 0;
        int rowsRejected = 0;

        foreach (string raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            string line = raw.TrimStart('\uFEFF');
            if (columns is null)
            {
                columns = LocateColumns(Split(line));
                if (columns is null)
                {
                    return null;
                }
                continue;
            }

            string[] parts = Split(line);
            // rowsRead counts every data row, including rejected rows and rows of other processes.
            rowsRead++;
            int msIndex = columns[0];
            if (msIndex >= parts.Length
                || !double.TryParse(
                    parts[msIndex],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double ms)
                || !double.IsFinite(ms)
                || ms <= 0
                || ms > MaximumPlausibleFrameMs)
            {
                // PresentMon emits 0 for the first frame of a swap chain and
                // occasionally a wild reading on a discarded frame; neither is
                // a displayed cadence.
                rowsRejected++;
                continue;
            }

            string application =
                columns[1] >= 0
                && columns[1] < parts.Length
                    ? parts[columns[1]].Trim()
                    : string.Empty;
            int processId =
                columns[2] >= 0
                && columns[2] < parts.Length
                && int.TryParse(parts[columns[2]], out int pid)
                    ? pid
                    : 0;
            string chain =
                columns[3] >= 0
                && columns[3] < parts.Length
                    ? parts[columns[3]].Trim()
                    : string.Empty;

            // Filtering happens after validation, so a foreign process's bad rows still count as
            // rejected.
            if (processName is not null
                && !string.Equals(
                    application,
                    processName,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The uppercased name merges case variants into one group. The spelling from the
            // group's first row is what gets reported.
            var key = (application.ToUpperInvariant(), processId, chain);
            if (!byProcess.TryGetValue(key, out List<double>? frames))
            {
                byProcess[key] = frames = [];
                applicationByProcess[key] = application;
            }
            frames.Add(ms);
            // A frame counts as dropped only when the column reads exactly "1" after trimming.
            if (columns[4] >= 0
                && columns[4] < parts.Length
                && parts[columns[4]].Trim() == "1")
            {
                droppedByProcess[key] =
                    droppedByProcess.GetValueOrDefault(key) + 1;
            }
        }

        if (byProcess.Count == 0)
        {
            return null;
        }
        var richest = byProcess.OrderByDescending(group =>
            group.Value.Count).First();
        return new FrameCapture(
            applicationByProcess[richest.Key],
            richest.Key.Pid,
            richest.Value,
            droppedByProcess.GetValueOrDefault(richest.Key),
            rowsRead,
            rowsRejected);
    }

    public static FrameCapture? ParseFile(string path, string? processName = null)
    {
        // ReadWrite and Delete sharing let the file be read while the capture tool still holds it
        // open.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return Parse(ReadLines(reader), processName);
    }

    /// <summary>
    /// Lines are yielded lazily, so a file that fails at the header is never read past it.
    /// </summary>
    private static IEnumerable<string> ReadLines(TextReader reader)
    {
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    internal static int[]? LocateColumns(string[] header)
    {
        int Find(string[] names)
        {
            foreach (string name in names)
            {
                for (int i = 0; i < header.Length; i++)
                {
                    if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        // Names are tried in priority order, not column order. A header with both FrameTime and
        // MsBetweenPresents uses MsBetweenPresents. The result is laid out as [frame time,
        // application, PID, swap chain, dropped], with -1 for an absent column; the frame-time
        // slot is never -1.
        int ms = Find(FrameTimeColumns);
        return ms < 0
            ?
            // Without a display stopwatch there is nothing to fall back to.
            null
            : [ms, Find(ApplicationColumns), Find(["ProcessID"]),
                Find(["SwapChainAddress"]), Find(["Dropped"])];
    }

    /// <summary>
    /// Quotes are dropped and only toggle whether a comma splits, so a,"b,c",d gives a | b,c | d.
    /// </summary>
    internal static string[] Split(string line)
    {
        // Application names can legitimately contain quoted commas; the few
        // columns read here are numeric or controlled identifiers, but quotes
        // are still handled so a title with a quote in it cannot shift the
        // frame-time column.
        if (!line.Contains('"'))
        {
            return line.Split(',');
        }

        var values = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char character in line)
        {
            if (character == '"')
            {
                quoted = !quoted;
            }
            else if (character == ',' && !quoted)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        values.Add(current.ToString());
        return [.. values];
    }
}
