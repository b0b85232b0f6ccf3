/*
 * Persists each performance session as two files named by its identifier: a compact JSON summary
 * and a gzip archive of frame times. The archive holds a 32-bit count followed by single-precision
 * samples. Save writes the frames, then the summary, each through a temporary file moved over the
 * target, and then prunes old sessions. List, Get, Rename and Delete work on the summaries, while
 * LoadFrames reads the archive back into doubles. Every public method checks the identifier
 * against the pattern before building a path. All file work runs under one lock, and since C#
 * locks are reentrant, Prune, Get and Rename can call List and Delete while already holding it.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Stores complete sessions. The raw frame file is loaded separately from the summaries.
/// </summary>
public sealed class PerformanceTestStore
{
    /// <summary>
    /// Caps applied separately by Prune: up to 40 manual and 30 automatic sessions survive, newest
    /// first.
    /// </summary>
    public const int MaximumSessions = 40;
    public const int MaximumAutomaticSessions = 30;

    /// <summary>
    /// Matches exactly the 32 lowercase hex digits that NewId produces; \z, unlike $, also rejects
    /// a trailing newline, so no separator or dot can reach a file name.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _directory;
    /// <summary>
    /// Serializes file operations on this instance only; other instances or processes using the
    /// same directory are not covered by this lock.
    /// </summary>
    private readonly object _sync = new();

    public PerformanceTestStore(string? directory = null)
    {
        // Without a directory argument, sessions go under a fixed folder in the machine-wide
        // common application data location.
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "PerformanceTests");
    }

    /// <summary>Directory containing summaries and frame archives.</summary>
    public string Directory => _directory;

    /// <summary>Create the opaque lowercase hexadecimal identifier expected by file validation.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Return true when an identifier cannot be used to address a file outside the performance store.</summary>
    public static bool IsValidId(string? id) => id is not null && IdPattern.IsMatch(id);

    /// <summary>Persist one complete session and its frame times with an atomic replacement.</summary>
    public void Save(PerformanceSessionSummary summary, IReadOnlyList<double> frameTimesMs)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(frameTimesMs);
        RequireValidId(summary.Id);
        lock (_sync)
        {
            System.IO.Directory.CreateDirectory(_directory);
            var frames = FramesPath(summary.Id);
            var framesTemp = frames + ".tmp";
            // Samples are narrowed to float, so loading returns single-precision values; three
            // samples take 4 + 3 × 4 = 16 bytes before compression.
            using (var file = new FileStream(framesTemp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
            using (var writer = new BinaryWriter(gzip))
            {
                writer.Write(frameTimesMs.Count);
                foreach (var value in frameTimesMs) writer.Write((float)value);
            }
            // The frame archive is moved into place before the summary exists, so a listed summary
            // normally has its frames already on disk.
            File.Move(framesTemp, frames, true);

            var path = SummaryPath(summary.Id);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(summary, JsonOptions));
            File.Move(temp, path, true);
            // Pruning runs after the new summary is written, so the new session counts toward its
            // own cap.
            Prune();
        }
    }

    /// <summary>List summaries newest first, skipping malformed records instead of affecting other runs.</summary>
    public IReadOnlyList<PerformanceSessionSummary> List()
    {
        lock (_sync)
        {
            if (!System.IO.Directory.Exists(_directory)) return Array.Empty<PerformanceSessionSummary>();
            var list = new List<PerformanceSessionSummary>();
            foreach (var path in System.IO.Directory.GetFiles(_directory, "*.json"))
            {
                var id = Path.GetFileNameWithoutExtension(path);
                // Skips .json files whose names are not identifiers.
                if (!IsValidId(id)) continue;
                try
                {
                    var summary = JsonSerializer.Deserialize<PerformanceSessionSummary>(File.ReadAllText(path), JsonOptions);
                    if (summary is not null && IsValidId(summary.Id)) list.Add(summary);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            // Sorting newest first is what lets Prune keep the most recent sessions by skipping
            // the first entries.
            return list.OrderByDescending(summary => summary.StartedUtc).ToArray();
        }
    }

    /// <summary>Return one summary, or null when its identifier is invalid or absent.</summary>
    public PerformanceSessionSummary? Get(string id) => IsValidId(id) ? List().FirstOrDefault(summary => summary.Id == id) : null;

    /// <summary>Load the archived frame samples for one valid session.</summary>
    public double[]? LoadFrames(string id)
    {
        if (!IsValidId(id)) return null;
        lock (_sync)
        {
            var path = FramesPath(id);
            if (!File.Exists(path)) return null;
            try
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var gzip = new GZipStream(file, CompressionMode.Decompress);
                using var reader = new BinaryReader(gzip);
                var count = reader.ReadInt32();
                // Counts below zero or above 20,000,000 are treated as a corrupt header and yield
                // null before any array is allocated.
                if (count is < 0 or > 20_000_000) return null;
                var values = new double[count];
                // A file shorter than its count throws EndOfStreamException, an IOException, which
                // the catch below turns into null.
                for (var i = 0; i < count; i++) values[i] = reader.ReadSingle();
                return values;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { return null; }
        }
    }

    /// <summary>Rename a session without touching its raw frames.</summary>
    public bool Rename(string id, string label)
    {
        if (!IsValidId(id)) return false;
        lock (_sync)
        {
            var summary = Get(id);
            if (summary is null) return false;
            var cleaned = CleanLabel(label);
            // Only the summary is rewritten; the frame archive keeps its identifier-based name.
            File.WriteAllText(SummaryPath(id), JsonSerializer.Serialize(summary with { Label = cleaned }, JsonOptions));
            return true;
        }
    }

    /// <summary>Delete both parts of a session. Returns false if the summary was already absent.</summary>
    public bool Delete(string id)
    {
        if (!IsValidId(id)) return false;
        lock (_sync)
        {
            // The result reflects only the summary; a leftover frame archive alone is still
            // deleted but the call returns false.
            var existed = File.Exists(SummaryPath(id));
            foreach (var path in new[] { SummaryPath(id), FramesPath(id) })
                if (File.Exists(path)) File.Delete(path);
            return existed;
        }
    }

    /// <summary>Clean a user label: single line, no filesystem separator, bounded length.</summary>
    public static string CleanLabel(string? label)
    {
        // Example: a/b, a newline, two spaces and c become a, space, b, three spaces, c here, and
        // a b c after the next step collapses the run.
        var cleaned = Regex.Replace(label ?? "", @"[\r\n\t\\/:*?""<>|]", " ").Trim();
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
        // Longer labels are cut to 60 characters, and TrimEnd drops spaces the cut leaves at the
        // end, so the result can be shorter than 60.
        return cleaned.Length <= 60 ? cleaned : cleaned[..60].TrimEnd();
    }

    private void Prune()
    {
        var sessions = List();
        // Each Delete removes both files of a session; with 45 manual sessions, the 5 oldest go.
        foreach (var old in sessions.Where(summary => !summary.Automatic).Skip(MaximumSessions)) Delete(old.Id);
        foreach (var old in sessions.Where(summary => summary.Automatic).Skip(MaximumAutomaticSessions)) Delete(old.Id);
    }

    private string SummaryPath(string id) => Path.Combine(_directory, id + ".json");
    private string FramesPath(string id) => Path.Combine(_directory, id + ".frames.gz");

    /// <summary>
    /// Save throws here instead of returning false as the lookup methods do.
    /// </summary>
    private static void RequireValidId(string id)
    {
        if (!IsValidId(id)) throw new ArgumentException("Identifiant d'essai invalide.", nameof(id));
    }
}
