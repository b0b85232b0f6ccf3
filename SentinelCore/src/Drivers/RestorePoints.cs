using System.Diagnostics;

namespace Sentinel.Core.Drivers;

/// <summary>What became of the restore point asked for before a driver change.</summary>
public enum RestorePointStatus
{
    NotRequested,
    Created,
    Skipped,
    NotCreated,
    Unavailable,
    Failed,
}

/// <summary>The restore point's fate, its name (the description Windows lists) and the reason code when none was made.</summary>
public sealed record RestorePointOutcome(RestorePointStatus Status, string? Name = null, string? Reason = null);

/// <summary>One restore point as Windows lists it.</summary>
public sealed record ListedRestorePoint(long Sequence, string? Description);

/// <summary>Creates a restore point on this machine (service side).</summary>
public interface IRestorePointApi
{
    RestorePointOutcome Create(string description);
}

/// <summary>Asks the Sentinel Service for a restore point (application side).</summary>
public interface IRestorePointClient
{
    Task<RestorePointOutcome> CreateAsync(string description, CancellationToken cancellationToken);
}

/// <summary>
/// Confirms that a restore point the system said it made really exists: Windows answers success yet
/// creates nothing when another point was made in the last 24 hours.
/// </summary>
public sealed class RestorePointVerifier(
    Func<IReadOnlyList<ListedRestorePoint>> list,
    Func<string, DateTime, bool> logConfirms,
    Action<int> sleep)
{
    private const int Attempts = 3;
    private const int PauseMilliseconds = 2000;

    /// <summary>
    /// Created when a point newer than <paramref name="sequenceBefore"/> carries the description, or
    /// when the event log records its creation; NotCreated otherwise.
    /// </summary>
    public RestorePointOutcome Verify(string description, long sequenceBefore, DateTime startedUtc, string callNote, Action<string>? log)
    {
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            // The listing can lag behind the call, so it is read again after a pause.
            if (attempt > 0) sleep(PauseMilliseconds);
            if (list().Any(point => point.Sequence > sequenceBefore && point.Description == description))
                return new RestorePointOutcome(RestorePointStatus.Created, description);
        }

        if (logConfirms(description, startedUtc))
        {
            log?.Invoke(callNote + " ; point confirmé par le journal d'événements.");
            return new RestorePointOutcome(RestorePointStatus.Created, description);
        }

        log?.Invoke(callNote + " ; aucun nouveau point listé (Windows n'en crée qu'un par 24 h).");
        return new RestorePointOutcome(RestorePointStatus.NotCreated, null, DriverAdminCodes.RestorePointNotListed);
    }

    /// <summary>
    /// True when the Application log holds a System Restore creation event (8194) naming the
    /// description since <paramref name="sinceUtc"/>; false when the log cannot be read.
    /// </summary>
    public static bool WindowsLogConfirms(string description, DateTime sinceUtc)
    {
        try
        {
            using var log = new EventLog("Application");
            for (var index = log.Entries.Count - 1; index >= 0; index--)
            {
                var entry = log.Entries[index];
                if (entry.TimeGenerated.ToUniversalTime() < sinceUtc) return false;
                if ((entry.InstanceId & 0xFFFF) == 8194 && entry.Message.Contains(description, StringComparison.Ordinal))
                    return true;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        return false;
    }
}
