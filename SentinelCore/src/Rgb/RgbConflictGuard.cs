/*
 * Pauses competing lighting software by stopping catalogued services and killing catalogued
 * processes, then restarts only the services it stopped. Sweep walks the catalog under one lock
 * and marks an app paused when any service stop or process kill succeeds. Each newly stopped
 * service name is written to a JSON file in the state directory. The constructor reloads that
 * file, so ReleaseRecorded can restart services stopped by an earlier run using an empty catalog.
 */
using System.Text.Json;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Release always returns this with an empty list.
/// </summary>
public sealed record RgbConflictStatus(IReadOnlyList<string> PausedApps);

/// <summary>
/// Aynı RGB donanımını süren diğer ışık yazılımlarını (hizmetler ve süreçler) duraklatır.
/// Bu sınıfın durdurduğu hizmetler bir kayıt dosyasında tutulur; bırakmada yalnız bunlar
/// yeniden başlatılır.
/// </summary>
public sealed class RgbConflictGuard
{
    internal const string StoppedServicesFileName = "exclusive-services.json";

    /// <summary>
    /// After a service reports Unavailable, it is not queried again until this much time has passed
    /// on _utcNow.
    /// </summary>
    private static readonly TimeSpan MissingServiceRecheck = TimeSpan.FromSeconds(60);

    private readonly IRgbConflictHost _host;
    private readonly IReadOnlyList<RgbConflictApp> _catalog;
    private readonly string _stoppedServicesPath;
    /// <summary>
    /// Injectable clock, used only for the missing-service window. It defaults to DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Guards the three sets and the record file. Sweep, Release and PausedApps all take it.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _paused = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a service name to when it was last found Unavailable. The entry is dropped once the
    /// service reports any other state.
    /// </summary>
    private readonly Dictionary<string, DateTime> _missingServices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Includes names loaded from an earlier run's file. Every new addition is saved to disk
    /// straight away.
    /// </summary>
    private readonly HashSet<string> _stoppedServices = new(StringComparer.OrdinalIgnoreCase);

    public RgbConflictGuard(
        IRgbConflictHost host,
        IReadOnlyList<RgbConflictApp> catalog,
        string stateDirectory,
        Func<DateTime>? utcNow = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        Directory.CreateDirectory(stateDirectory);
        _stoppedServicesPath = Path.Combine(stateDirectory, StoppedServicesFileName);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // If the file is unreadable or malformed, this starts with an empty set rather than
        // throwing.
        foreach (var service in LoadStoppedServices())
        {
            _stoppedServices.Add(service);
        }
    }

    public IReadOnlyList<string> PausedApps
    {
        get
        {
            lock (_gate)
            {
                return _paused.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }
    }

    /// <summary>
    /// Katalogdaki her uygulamanın çalışan hizmetlerini durdurur ve süreçlerini sonlandırır
    /// (kendi süreci hariç). Bir işlem yapılan uygulama duraklatılmış sayılır.
    /// Bulunamayan bir hizmet, gereksiz sorgulardan kaçınmak için 60 saniye boyunca yeniden
    /// sorgulanmaz.
    /// </summary>
    public RgbConflictStatus Sweep()
    {
        lock (_gate)
        {
            // The process list is fetched lazily, at most once per sweep, and only if some app
            // names processes.
            var processes = (IReadOnlyList<RgbProcessInfo>?)null;
            foreach (var app in _catalog)
            {
                var tookAction = false;
                foreach (var service in app.Services)
                {
                    // PauseService is called for every service, even after an earlier one already
                    // succeeded.
                    tookAction |= PauseService(service);
                }

                if (app.Processes.Count > 0)
                {
                    processes ??= SafeListProcesses();
                    foreach (var process in processes)
                    {
                        // The guard's own process ID is skipped, so it never kills itself even if
                        // its name is listed. Names match case-insensitively.
                        if (process.Id != Environment.ProcessId &&
                            app.Processes.Contains(process.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            tookAction |= _host.KillProcess(process.Id);
                        }
                    }
                }

                if (tookAction)
                {
                    // Apps are only added here, so an app stays paused across later idle sweeps
                    // until Release.
                    _paused.Add(app.Name);
                }
            }

            return new RgbConflictStatus(PausedAppsLocked());
        }
    }

    /// <summary>
    /// Bu sınıfın durdurduğu hizmetlerden hâlâ durmuş ve devre dışı bırakılmamış olanları yeniden
    /// başlatır; ardından kaydı ve duraklatılan uygulama listesini temizler.
    /// </summary>
    /// <param name="waitForServices">
    /// Hizmet başlatılırken başlamasının beklenip beklenmeyeceği.
    /// </param>
    public RgbConflictStatus Release(bool waitForServices = true)
    {
        lock (_gate)
        {
            // Services that are now running, unavailable or disabled are skipped. They are still
            // dropped from the record below, so they are never retried.
            foreach (var service in _stoppedServices.ToArray())
            {
                // Yalnızca hâlâ durmuş ve devre dışı bırakılmamış hizmet başlatılır.
                if (_host.GetServiceState(service) == RgbServiceState.Stopped &&
                    !_host.IsServiceDisabled(service))
                {
                    _host.StartService(service, waitForServices);
                }
            }

            _stoppedServices.Clear();
            _paused.Clear();
            // With the set empty, saving deletes the file, so a later ReleaseRecorded returns
            // early.
            SaveStoppedServices();
            return new RgbConflictStatus(Array.Empty<string>());
        }
    }

    // Kayıt dosyası varsa, önceden durdurulan hizmetleri beklemeden yeniden başlatır;
    // kayıt dosyası yoksa hiçbir şey yapmaz.
    public static void ReleaseRecorded(IRgbConflictHost host, string stateDirectory)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        if (!File.Exists(Path.Combine(stateDirectory, StoppedServicesFileName)))
        {
            return;
        }

        // The empty catalog means this instance only restarts the recorded services. Not waiting
        // keeps the caller from blocking on slow service starts.
        var guard = new RgbConflictGuard(host, Array.Empty<RgbConflictApp>(), stateDirectory);
        guard.Release(waitForServices: false);
    }

    private bool PauseService(string service)
    {
        // Example: a service found Unavailable at 10:00:00 is skipped without a query at 10:00:30.
        // At 10:01:00 the gap equals 60 seconds, which is not less, so it is queried again.
        if (_missingServices.TryGetValue(service, out var lastCheck) &&
            _utcNow() - lastCheck < MissingServiceRecheck)
        {
            return false;
        }

        var state = _host.GetServiceState(service);
        if (state == RgbServiceState.Unavailable)
        {
            _missingServices[service] = _utcNow();
            return false;
        }

        // A service that reappears is removed here, so it is queried on every later sweep.
        _missingServices.Remove(service);
        if (state != RgbServiceState.Running)
        {
            return false;
        }

        // A failed stop is neither recorded nor counted as an action.
        if (!_host.StopService(service))
        {
            return false;
        }

        // The file is rewritten only when the name is new.
        if (_stoppedServices.Add(service))
        {
            SaveStoppedServices();
        }

        return true;
    }

    private IReadOnlyList<RgbProcessInfo> SafeListProcesses()
    {
        try
        {
            return _host.ListProcesses();
        }
        catch
        {
            // Any exception yields an empty list, so that sweep kills no processes.
            return Array.Empty<RgbProcessInfo>();
        }
    }

    /// <summary>
    /// The caller must already hold _gate. The ordering matches PausedApps.
    /// </summary>
    private IReadOnlyList<string> PausedAppsLocked()
    {
        return _paused.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private IEnumerable<string> LoadStoppedServices()
    {
        try
        {
            if (!File.Exists(_stoppedServicesPath))
            {
                return Array.Empty<string>();
            }

            // The file holds a JSON array of strings. A literal null becomes empty.
            return JsonSerializer.Deserialize<string[]>(File.ReadAllText(_stoppedServicesPath)) ??
                   Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private void SaveStoppedServices()
    {
        try
        {
            if (_stoppedServices.Count == 0)
            {
                if (File.Exists(_stoppedServicesPath))
                {
                    File.Delete(_stoppedServicesPath);
                }

                return;
            }

            // The whole set is rewritten each time. Write errors are ignored, so the file may lag
            // behind memory.
            File.WriteAllText(_stoppedServicesPath, JsonSerializer.Serialize(_stoppedServices.ToArray()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
