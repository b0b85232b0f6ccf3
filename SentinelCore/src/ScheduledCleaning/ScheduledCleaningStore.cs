using System.Text;
using System.Text.Json;
using Sentinel.Core.Drivers;

namespace Sentinel.Core.ScheduledCleaning;

public enum CleaningFrequency { Daily, Weekly }

public enum CleaningRunTrigger { Scheduled, Manual }

public enum CleaningRunOutcome { Completed, Cancelled, Failed }

public enum ScheduledCleaningVerdict { Disabled, NotPro, NotDue, Busy, WaitForQuietStart, WaitForGameToEnd, RunNow }

/// <summary>
/// The unattended cleaning schedule, in local wall-clock time: off by default, weekly on Sunday
/// at 12:00, files older than 7 days in the three temporary locations.
/// </summary>
public sealed record CleaningScheduleSettings
{
    public static CleaningScheduleSettings Default { get; } = new();

    public bool Enabled { get; init; }
    /// <summary>Stamped by ScheduledCleaningRules.TryNormalize; no slot before it is owed.</summary>
    public DateTime? EnabledSinceUtc { get; init; }
    public CleaningFrequency Frequency { get; init; } = CleaningFrequency.Weekly;
    /// <summary>Only read for a weekly schedule.</summary>
    public DayOfWeek Day { get; init; } = DayOfWeek.Sunday;
    /// <summary>Minutes after local midnight, 0 to 1439.</summary>
    public int TimeMinutes { get; init; } = 12 * 60;
    public int MinimumAgeDays { get; init; } = 7;
    public bool UserTemporaryFiles { get; init; } = true;
    public bool WindowsTemporaryFiles { get; init; } = true;
    public bool SentinelCache { get; init; } = true;

    public bool HasAnyCategory => UserTemporaryFiles || WindowsTemporaryFiles || SentinelCache;
}

/// <summary>One cleaning run, as appended to the history.</summary>
public sealed record CleaningRunRecord(
    string Id,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    CleaningRunTrigger Trigger,
    CleaningRunOutcome Outcome,
    int MinimumAgeDays,
    int DeletedFiles,
    int DeletedDirectories,
    long ReclaimedBytes,
    int KeptRecentFiles,
    int SkippedItems,
    int HardErrors);

public sealed record ScheduledCleaningFile(CleaningScheduleSettings Settings, IReadOnlyList<CleaningRunRecord> History)
{
    public static ScheduledCleaningFile Empty { get; } = new(CleaningScheduleSettings.Default, Array.Empty<CleaningRunRecord>());
}

/// <summary>
/// The schedule and its run history as one JSON file, shared by the service and the interface and
/// replaced through a temporary file. A missing or unreadable file reads as the default schedule
/// with no history.
/// </summary>
public sealed class ScheduledCleaningStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _sync = new();

    public ScheduledCleaningStore(string? path = null)
    {
        StorePath = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "ScheduledCleaning", "scheduled-cleaning.json");
    }

    public string StorePath { get; }

    public ScheduledCleaningFile Load()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(StorePath))
                {
                    return ScheduledCleaningFile.Empty;
                }

                var file = JsonSerializer.Deserialize<ScheduledCleaningFile>(File.ReadAllText(StorePath, Encoding.UTF8), JsonOptions);
                return file is { Settings: not null, History: not null } ? file : ScheduledCleaningFile.Empty;
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return ScheduledCleaningFile.Empty;
            }
        }
    }

    public bool Save(ScheduledCleaningFile file, out string? error)
    {
        ArgumentNullException.ThrowIfNull(file);
        lock (_sync)
        {
            try
            {
                DriverFileSupport.WriteAtomically(StorePath, JsonSerializer.Serialize(file, JsonOptions));
                error = null;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                error = exception.GetBaseException().Message;
                return false;
            }
        }
    }
}
