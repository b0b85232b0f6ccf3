/*
 * Coordinates three administrative driver operations: creating a restore point, running one
 * background install job at a time, and deleting a single driver-store package with pnputil. An
 * install job takes either Windows Update IDs or a catalog update for one hardware ID, and
 * installs and removals are refused while a game is reported running. The _gate lock guards the
 * _removing flag and the current _job, so a restore point, a removal and an unfinished job exclude
 * one another. RunJob runs each job on the thread pool, reports progress into _job through Update
 * and saves the final state to a JSON file, so GetJob can still answer from disk when no matching
 * job is held in memory. Dispose cancels the shared token and waits briefly for the job task.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

public sealed class DriverAdminService : IDisposable
{
    /// <summary>
    /// CreateRestorePoint accepts only descriptions that begin with this exact prefix, compared
    /// ordinally and so case-sensitively.
    /// </summary>
    public const string RestorePointPrefix = "Sentinel - ";
    /// <summary>
    /// Upper bound on distinct update IDs in one StartWindowsUpdateInstall request.
    /// </summary>
    public const int MaximumUpdatesPerInstall = 5;
    /// <summary>
    /// Matches names such as oem42.inf: "oem", 1 to 6 digits, ".inf", in any case. RemovePackage
    /// checks the trimmed input against it before the name can reach the pnputil argument string.
    /// </summary>
    private static readonly Regex PublishedName = new(
        @"^oem\d{1,6}\.inf$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly TimeSpan PackageRemovalTimeout = TimeSpan.FromMinutes(3);
    private static readonly JsonSerializerOptions JsonOptions = new(){WriteIndented = true};
    /// <summary>
    /// Driver classes whose packages RemovePackage may delete, compared case-insensitively against
    /// the package's ClassName.
    /// </summary>
    private static readonly HashSet<string> RemovableClasses = new(StringComparer.OrdinalIgnoreCase)
    {"Display","Net","Media","Bluetooth","USB","HIDClass","Image","Printer","System"};
    /// <summary>
    /// Hardware IDs accepted by StartCatalogInstall: one of five bus prefixes, a backslash, then 3
    /// to 150 letters, digits or _ &amp; . - characters. For example PCI\VEN_10DE&amp;DEV_2684
    /// matches, while anything containing a second backslash or a space does not.
    /// </summary>
    private static readonly Regex CatalogHardwareId = new(
        @"^(PCI|USB|HDAUDIO|ACPI|SWC)\\[A-Za-z0-9_&.\-]{3,150}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private readonly IRestorePointApi _restorePoints;
    private readonly IWindowsUpdateInstallApi _windowsUpdate;
    private readonly IProcessRunner _runner;
    private readonly IDriverStoreReader _store;
    /// <summary>
    /// May be null, in which case StartCatalogInstall returns "unavailable".
    /// </summary>
    private readonly ICatalogInstallApi? _catalogInstall;
    private readonly Func<bool> _gameRunning;
    private readonly string _stateDirectory;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Guards _job, _removing and the assignment of _jobTask.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Its token is handed to every job and is cancelled in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Most recent job, finished or not, replaced only when a new job starts. While its Finished is
    /// false, restore points, removals and new jobs are refused.
    /// </summary>
    private WindowsUpdateJobState? _job;
    private Task? _jobTask;
    private bool _removing;

    public DriverAdminService(
        IRestorePointApi restorePoints,
        IWindowsUpdateInstallApi windowsUpdate,
        IProcessRunner runner,
        IDriverStoreReader store,
        Func<bool> gameRunning,
        string stateDirectory,
        Func<DateTime>? utcNow = null,
        ICatalogInstallApi? catalogInstall = null)
    {
        // catalogInstall is optional, so unlike the other dependencies it gets no null check.
        _catalogInstall = catalogInstall;
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _windowsUpdate = windowsUpdate ?? throw new ArgumentNullException(nameof(windowsUpdate));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _stateDirectory = stateDirectory ?? throw new ArgumentNullException(nameof(stateDirectory));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Path under the common application data folder; the class never calls this itself and uses
    /// only the stateDirectory it is given.
    /// </summary>
    public static string DefaultStateDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "EldeVo",
        "Sentinel",
        "Drivers");

    public RestorePointOutcome CreateRestorePoint(string description)
    {
        var normalized = (description ?? string.Empty).Trim();
        // Requires 1 to 200 characters after trimming, the exact prefix and no control characters.
        // "Sentinel - before GPU update" passes; "sentinel - x" fails the ordinal prefix test.
        if (normalized.Length is 0 or > 200 ||
            !normalized.StartsWith(RestorePointPrefix, StringComparison.Ordinal) ||
            normalized.Any(char.IsControl))
            return new(RestorePointStatus.NotCreated, null, "invalid-request");
        // The lock covers only this check: Create runs outside it and sets no busy flag.
        lock (_gate)
            if (_removing || _job is { Finished: false })
                return new(RestorePointStatus.NotCreated, null, "restore-point-busy");
        // Any failure except out-of-memory becomes NotCreated, carrying the innermost exception's
        // message.
        try { return _restorePoints.Create(normalized); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(RestorePointStatus.NotCreated, null, "restore-point-failed: " + exception.GetBaseException().Message); }
    }

    /// <summary>
    /// Returns either a 32-hex-digit job ID or an error code, never both.
    /// </summary>
    public (string? jobId, string? error) StartWindowsUpdateInstall(IReadOnlyList<string> updateIds)
    {
        ArgumentNullException.ThrowIfNull(updateIds);
        if (_gameRunning()) return (null, "game-running");
        var normalizedIds = new List<string>();
        foreach (var updateId in updateIds)
        {
            // Each ID must parse as a GUID. Duplicates are detected after normalising to the
            // lowercase hyphenated "D" form, so "{ABC…}" and "abc…" count as the same ID, and one
            // duplicate rejects the whole request.
            if (!Guid.TryParse(updateId, out var parsed) ||
                normalizedIds.Contains(parsed.ToString("D"), StringComparer.Ordinal))
                return (null, "invalid-request");
            normalizedIds.Add(parsed.ToString("D"));
        }
        // An empty list or more than MaximumUpdatesPerInstall IDs is rejected.
        if (normalizedIds.Count is 0 or > MaximumUpdatesPerInstall)
            return (null, "invalid-request");

        lock (_gate)
        {
            if (_removing || _job is { Finished: false }) return (null, "busy");
            var jobId = Guid.NewGuid().ToString("N");
            // The new state is published under the lock before the task starts, so GetJob sees
            // "Starting" at 0% at once.
            _job = new(jobId, "Starting", 0, false, false, false, null, null, _utcNow(), null);
            var token = _stop.Token;
            _jobTask = Task.Run(() => RunJob(jobId, (progress, cancellation) =>
                _windowsUpdate.Install(normalizedIds, progress, cancellation), token));
            return (jobId, null);
        }
    }

    public (string? jobId, string? error) StartCatalogInstall(string updateId, string hardwareId)
    {
        // This is tested before the game check, so a missing catalog API reports "unavailable"
        // even while a game runs.
        if (_catalogInstall is null) return (null, "unavailable");
        if (_gameRunning()) return (null, "game-running");
        if (!Guid.TryParse(updateId, out var id) ||
            string.IsNullOrWhiteSpace(hardwareId) ||
            !CatalogHardwareId.IsMatch(hardwareId.Trim()))
            return (null, "invalid-request");
        lock (_gate)
        {
            if (_removing || _job is { Finished: false }) return (null, "busy");
            var jobId = Guid.NewGuid().ToString("N");
            _job = new(jobId, "Starting", 0, false, false, false, null, null, _utcNow(), null);
            var token = _stop.Token;
            _jobTask = Task.Run(() => RunJob(jobId, (progress, cancellation) =>
            {
                var result = _catalogInstall.Install(id.ToString("D"), hardwareId.Trim(), progress, cancellation);
                // Converts the catalog result into the Windows Update outcome type, so RunJob
                // treats both kinds of job the same way.
                return new WindowsUpdateInstallOutcome(
                    result.Succeeded, result.RebootRequired, result.ErrorCode, result.Error);
            }, token));
            return (jobId, null);
        }
    }

    /// <summary>
    /// A null or empty jobId means the current job. When memory holds no job, or one with another
    /// ID, the saved file is consulted. After a restart, GetJob(null) returns the last saved state,
    /// and GetJob("x") returns it only if its JobId is "x".
    /// </summary>
    public WindowsUpdateJobState? GetJob(string? jobId)
    {
        lock (_gate)
            if (_job is not null && (string.IsNullOrEmpty(jobId) || _job.JobId == jobId))
                return _job;
        var last = ReadLastJob();
        return last is null || !string.IsNullOrEmpty(jobId) && last.JobId != jobId ? null : last;
    }

    private void RunJob(
        string jobId,
        Func<Action<string, int>, CancellationToken, WindowsUpdateInstallOutcome> work,
        CancellationToken cancellationToken)
    {
        WindowsUpdateInstallOutcome outcome;
        // Cancellation becomes ErrorCode "cancelled" and any other exception becomes "failed" with
        // its message, so the completion code below always runs.
        try
        {
            // Percent is clamped to 0–100. The callback has no effect once _job belongs to a
            // different job, because Update then returns null.
            outcome = work((phase, percent) => Update(jobId, current => current with
            { Phase = phase, Percent = Math.Clamp(percent, 0, 100) }), cancellationToken);
        }
        catch (OperationCanceledException)
        { outcome = new(false, false, "cancelled"); }
        catch (Exception exception)
        { outcome = new(false, false, "failed", exception.GetBaseException().Message); }
        // One end timestamp is shared by the saved record and the in-memory state.
        var ended = _utcNow();
        WindowsUpdateJobState? current;
        lock (_gate)
            current = _job is not null && _job.JobId == jobId ? _job : null;
        // The file is written before _job is marked Finished, so no new job can start and replace
        // _job until this write has been attempted.
        if (current is not null)
            WriteLastJob(current with
            { Phase = outcome.Succeeded ? "Finished" : "Failed",
              Percent = outcome.Succeeded ? 100 : current.Percent,
              Finished = true,
              Succeeded = outcome.Succeeded,
              RebootRequired = outcome.RebootRequired,
              ErrorCode = outcome.ErrorCode,
              Error = outcome.Error,
              EndedUtc = ended });
        // On success Percent is forced to 100; on failure it keeps its last value, so a failure at
        // 40% stays at 40.
        Update(jobId, current => current with
        { Phase = outcome.Succeeded ? "Finished" : "Failed",
          Percent = outcome.Succeeded ? 100 : current.Percent,
          Finished = true,
          Succeeded = outcome.Succeeded,
          RebootRequired = outcome.RebootRequired,
          ErrorCode = outcome.ErrorCode,
          Error = outcome.Error,
          EndedUtc = ended });
    }

    /// <summary>
    /// Returns null and changes nothing when jobId is not the current job. change runs inside the
    /// lock, so it has to stay short.
    /// </summary>
    private WindowsUpdateJobState? Update(string jobId, Func<WindowsUpdateJobState, WindowsUpdateJobState> change)
    {
        lock (_gate)
        {
            if (_job is null || _job.JobId != jobId) return null;
            _job = change(_job);
            return _job;
        }
    }

    /// <summary>
    /// Deletes a package only after four checks: the request is valid, the package's identity still
    /// matches the caller's expected name and version, its class is allowed, and another package
    /// remains as a fallback.
    /// </summary>
    public PackageRemovalOutcome RemovePackage(string publishedName, string expectedOriginalName, string expectedVersion)
    {
        if (_gameRunning()) return new(false, "game-running");
        if (string.IsNullOrWhiteSpace(publishedName) ||
            !PublishedName.IsMatch(publishedName.Trim()) ||
            string.IsNullOrWhiteSpace(expectedOriginalName) ||
            string.IsNullOrWhiteSpace(expectedVersion))
            return new(false, "invalid-request");
        lock (_gate)
        {
            // Setting _removing blocks restore points, install starts and other removals until the
            // finally block clears it.
            if (_removing || _job is { Finished: false }) return new(false, "busy");
            _removing = true;
        }
        // Any exception except out-of-memory becomes "failed"; the finally block resets _removing
        // on every path, including the early returns.
        try
        {
            var name = publishedName.Trim();
            var packages = _store.ReadPackages();
            var target = packages.FirstOrDefault(package =>
                package.PublishedName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (target is null) return new(false, "not-found");
            // The package now listed under that published name must still have the caller's
            // original name and version, compared case-insensitively after trimming.
            if (!target.OriginalName.Equals(expectedOriginalName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                !target.Version.Equals(expectedVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                return new(false, "mismatch");
            if (!RemovableClasses.Contains(target.ClassName)) return new(false, "class-not-allowed", target.ClassName);
            // Another package with the same OriginalName and ClassName must remain. Removing
            // oem12.inf (foo.inf, Display) needs, for example, oem30.inf (foo.inf, Display) to be
            // present.
            if (!packages.Any(package => !package.PublishedName.Equals(target.PublishedName, StringComparison.OrdinalIgnoreCase) &&
                                          package.OriginalName.Equals(target.OriginalName, StringComparison.OrdinalIgnoreCase) &&
                                          package.ClassName.Equals(target.ClassName, StringComparison.OrdinalIgnoreCase)))
                return new(false, "no-fallback");

            // The argument uses the store's published name, which equals the regex-checked name
            // ignoring case.
            var result = _runner.Run(
                Path.Combine(Environment.SystemDirectory, "pnputil.exe"),
                $"/delete-driver {target.PublishedName} /uninstall /force",
                PackageRemovalTimeout);
            if (result.TimedOut) return new(false, "timed-out");
            // Exit codes 0 and 3010 count as success. Any other code fails, with the output cut to
            // 300 characters.
            if (result.ExitCode is not (0 or 3010))
                return new(false, "failed", $"{result.ExitCode}: {Truncate(result.Output, 300)}");
            // Success is confirmed by reading the store again; exit code 3010 adds the detail
            // "reboot-required".
            var remaining = _store.ReadPackages();
            return remaining.All(package => !package.PublishedName.Equals(target.PublishedName, StringComparison.OrdinalIgnoreCase))
                ? new(true, null, result.ExitCode == 3010 ? "reboot-required" : null)
                : new(false, "still-present");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(false, "failed", exception.GetBaseException().Message); }
        finally { lock (_gate) _removing = false; }
    }

    /// <summary>
    /// Only one job is saved, and each finished job overwrites the file.
    /// </summary>
    private string LastJobPath => Path.Combine(_stateDirectory, "last-windows-update-job.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives null; other exception types propagate.
    /// </summary>
    private WindowsUpdateJobState? ReadLastJob()
    {
        try
        {
            return File.Exists(LastJobPath)
                ? JsonSerializer.Deserialize<WindowsUpdateJobState>(File.ReadAllText(LastJobPath), JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// I/O and access errors are swallowed, leaving whatever file was there before.
    /// </summary>
    private void WriteLastJob(WindowsUpdateJobState state)
    {
        try
        {
            DriverFileSupport.WriteAtomically(LastJobPath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
    }

    private static string Truncate(string text, int length) => text.Length <= length ? text : text[..length];

    /// <summary>
    /// Waits at most 3 seconds for the current job and ignores the AggregateException raised by a
    /// faulted or cancelled task.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        try { _jobTask?.Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException)
        { }
        _stop.Dispose();
    }
}
