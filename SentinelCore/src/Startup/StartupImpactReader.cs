/*
 * Looks up a startup cost measurement for an executable from the StartupInfo XML logs. It tries
 * the normalized full path first, then the file name, then a `--processStart` target, and hands
 * off to StartupFallbackImpactTelemetry when none of these match. Resolve calls EnsureCache, which
 * rebuilds two case-insensitive indexes under the Sync lock at most once per lifetime, feeding up
 * to five of the newest logs, newest first, through ReadFile. ReadFile totals CPU and disk per
 * path within one log and only adds paths not already indexed, so newer logs win. NormalizePath
 * shapes both the logged names and the lookup paths, so their keys compare alike.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Sentinel.Core.Startup;

/// <summary>
/// Reads Windows' StartupInfo XML logs. The cache is refreshed at a bounded
/// cadence from a bounded number of recent logs; when no logged entry matches,
/// resolution falls back to a separate estimate.
/// </summary>
internal static class StartupImpactReader
{
    /// <summary>
    /// Sync guards both the rebuild and the lookups, because EnsureCache swaps in new dictionary
    /// instances that Resolve reads.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// MinValue makes the first call always build the cache.
    /// </summary>
    private static DateTime _cacheBuiltUtc = DateTime.MinValue;
    private static Dictionary<string, StartupImpactMeasurement> _byPath =
        new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, StartupImpactMeasurement> _byFileName =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> GenericHostFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "conhost.exe", "cscript.exe", "wscript.exe",
        "rundll32.exe", "powershell.exe", "pwsh.exe"
    };

    public static StartupImpactMeasurement? Resolve(
        string? executablePath,
        string command,
        bool exactPathOnly = false)
    {
        // A blank path returns null without consulting the fallback.
        if (string.IsNullOrWhiteSpace(executablePath)) return null;

        // The lock is released between the refresh and the lookup, so a concurrent rebuild only
        // means the lookup sees the newer dictionaries.
        EnsureCache();
        var path = NormalizePath(executablePath);

        lock (Sync)
        {
            if (_byPath.TryGetValue(path, out var exact)) return exact;
            // With exactPathOnly, a path miss returns null and skips the fallback as well.
            if (exactPathOnly) return null;

            var fileName = Path.GetFileName(path);
            // Generic hosts are excluded because many unrelated commands run through the same
            // host, so a name match would borrow another entry's cost.
            if (!string.IsNullOrWhiteSpace(fileName)
                && !GenericHostFileNames.Contains(fileName)
                && _byFileName.TryGetValue(fileName, out var byName)) return byName;

            // For example, `Update.exe --processStart "App.exe"` yields "App.exe", which is then
            // looked up by file name.
            var processStart = TryReadProcessStartTarget(command);
            if (!string.IsNullOrWhiteSpace(processStart)
                && !GenericHostFileNames.Contains(processStart)
                && _byFileName.TryGetValue(processStart, out var byTarget)) return byTarget;
        }

        // The fallback runs outside the lock and receives the raw executablePath, not the
        // normalized one.
        return StartupFallbackImpactTelemetry.Resolve(executablePath, command);
    }

    private static void EnsureCache()
    {
        lock (Sync)
        {
            if (DateTime.UtcNow - _cacheBuiltUtc < CacheLifetime) return;

            // The timestamp and empty dictionaries are set before reading, so old entries are
            // dropped and a missing or unreadable directory is not retried until the lifetime
            // passes.
            _cacheBuiltUtc = DateTime.UtcNow;
            _byPath = new(StringComparer.OrdinalIgnoreCase);
            _byFileName = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "wdi", "LogFiles", "StartupInfo");
                if (!Directory.Exists(directory)) return;

                // The most recent logs are enough. Do not ingest the entire archive;
                // that would turn this read-only helper into a recurring latency source.
                foreach (var file in new DirectoryInfo(directory)
                         .EnumerateFiles("*_StartupInfo*.xml", SearchOption.TopDirectoryOnly)
                         .OrderByDescending(file => file.LastWriteTimeUtc)
                         .Take(5)
                         .ToArray())
                {
                    // Order matters: ReadFile skips paths already present, so the newest file's
                    // values stick.
                    ReadFile(file);
                }
            }
            catch
            {
                // The logs are an added-value source; if they are unreadable the
                // cache simply stays incomplete.
            }
        }
    }

    private static void ReadFile(FileInfo file)
    {
        try
        {
            // Any element at any depth counts if it has a Name attribute plus CpuUsage and
            // DiskUsage children, with child names matched ignoring case.
            var document = XDocument.Load(file.FullName, LoadOptions.None);
            var values = new Dictionary<string, MutableMeasurement>(StringComparer.OrdinalIgnoreCase);

            foreach (var app in document.Descendants())
            {
                var nameAttribute = app.Attribute("Name");
                if (nameAttribute is null || string.IsNullOrWhiteSpace(nameAttribute.Value)) continue;

                var cpu = app.Elements().FirstOrDefault(child =>
                    string.Equals(child.Name.LocalName, "CpuUsage", StringComparison.OrdinalIgnoreCase));
                var disk = app.Elements().FirstOrDefault(child =>
                    string.Equals(child.Name.LocalName, "DiskUsage", StringComparison.OrdinalIgnoreCase));
                if (cpu is null || disk is null) continue;

                // Both values must parse as invariant-culture integers, otherwise the entry is
                // skipped.
                if (!long.TryParse(cpu.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var cpuMicroseconds)
                    || !long.TryParse(disk.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out var diskBytes))
                {
                    continue;
                }

                var path = NormalizePath(nameAttribute.Value);
                // The check runs after normalizing, so quoted names and environment variables are
                // handled before non-.exe entries are dropped.
                if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;

                if (!values.TryGetValue(path, out var measurement))
                {
                    measurement = new MutableMeasurement();
                    values[path] = measurement;
                }

                // Multiple logged handlers can share one executable. Summing avoids
                // understating a helper that launches several delivery surfaces.
                measurement.CpuMicroseconds += Math.Max(0, cpuMicroseconds);
                // Negative logged values are clamped to zero before being added.
                measurement.DiskBytes += Math.Max(0, diskBytes);
            }

            foreach (var (path, value) in values)
            {
                // Newer logs are read first and take precedence. Generic host
                // executables get no filename fallback.
                if (_byPath.ContainsKey(path)) continue;

                // Example: 2,500,000 µs becomes 2500 ms, which Classify rates High with 1 MiB of
                // disk, since 2500 exceeds 1000.
                var milliseconds = value.CpuMicroseconds / 1000.0;
                // MeasuredAt is the log file's local last-write time, not UTC.
                var measurement = new StartupImpactMeasurement(
                    StartupImpactPolicy.Classify(milliseconds, value.DiskBytes),
                    milliseconds,
                    value.DiskBytes,
                    file.LastWriteTime);
                _byPath[path] = measurement;

                var fileName = Path.GetFileName(path);
                // The file-name index keeps the first path stored for a name, across files and
                // within one.
                if (!string.IsNullOrWhiteSpace(fileName)
                    && !GenericHostFileNames.Contains(fileName)
                    && !_byFileName.ContainsKey(fileName)) _byFileName[fileName] = measurement;
            }
        }
        catch
        {
            // Any parse or I/O issue leaves this log's entries out.
        }
    }

    private static string NormalizePath(string value)
    {
        // Surrounding whitespace is trimmed, then quotes, then %VARS% are expanded and forward
        // slashes turned into backslashes.
        var expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"')).Replace('/', '\\');
        try
        {
            // Only fully qualified paths are canonicalized, so relative names never resolve
            // against the current directory. If GetFullPath throws, the expanded text is returned.
            return Path.IsPathFullyQualified(expanded) ? Path.GetFullPath(expanded) : expanded;
        }
        catch
        {
            return expanded;
        }
    }

    private static string? TryReadProcessStartTarget(string command)
    {
        // The marker is matched as a case-insensitive substring anywhere in the command.
        var marker = command.IndexOf("--processStart", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return null;

        var value = command[(marker + "--processStart".Length)..].Trim();
        if (value.Length == 0) return null;

        if (value[0] == '"')
        {
            var end = value.IndexOf('"', 1);
            // An end of 1 or less covers both a missing closing quote (-1) and empty quotes (1).
            // For example, `"C:\x\App.exe" --a` gives "App.exe".
            return end <= 1 ? null : Path.GetFileName(value[1..end]);
        }

        // An unquoted value runs up to the first space or tab.
        var space = value.IndexOfAny([' ', '\t']);
        var token = (space < 0 ? value : value[..space]).Trim();
        return Path.GetFileName(token);
    }

    /// <summary>
    /// MutableMeasurement accumulates the summed totals for one path within a single log.
    /// </summary>
    private sealed class MutableMeasurement
    {
        public long CpuMicroseconds { get; set; }
        public long DiskBytes { get; set; }
    }
}
