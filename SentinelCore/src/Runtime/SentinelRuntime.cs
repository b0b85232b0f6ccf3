using System.Diagnostics;
using System.Net.NetworkInformation;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware;
using Sentinel.Core.Hardware.Models;
using Sentinel.Core.History;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.Core.Storage;
using Sentinel.Core.Startup;

namespace Sentinel.Core.Runtime;

/// <summary>
/// One failed collection step; Component names the step that failed and Error holds its message, so
/// a cycle can report partial failure.
/// </summary>
public sealed record RuntimeCollectionError(DateTime TimestampUtc, string Component, string Error);

/// <summary>
/// One collection cycle's results. Each nullable timestamp pairs with the flag before it.
/// </summary>
public sealed record SentinelRuntimeSnapshot(
    DateTime TimestampUtc,
    SystemSnapshot System,
    IReadOnlyList<ProcessSnapshot> Processes,
    StorageReadResult Storage,
    StartupScanResult Startup,
    IReadOnlyList<SentinelAlert> ActiveAlerts,
    DiagnosticResult Diagnostic,
    GameModePolicy GameMode,
    bool NonCriticalDataRefreshed,
    DateTime? NonCriticalDataTimestampUtc,
    bool HistoryPersisted,
    DateTime? HistoryPersistedUtc,
    IReadOnlyList<RuntimeCollectionError> Errors);

/// <summary>
/// The Service's monitoring runtime. Each Collect reads the sensors; the processes, storage and
/// startup items are read again when the Game Mode cadence says non-critical data is due; alerts and
/// the diagnostic are evaluated on the result, the sample joins the in-memory history, and when a
/// history flush is due the samples not yet written and the active alerts go to the history
/// database. A step that fails is reported in Errors and the cycle goes on.
/// </summary>
public sealed class SentinelRuntime : ISentinelRuntimeController
{
    private const double Gibibyte = 1024d * 1024d * 1024d;

    private readonly HardwareManager _hardware;
    private readonly StorageMonitor _storage;
    private readonly StartupMonitor _startup;
    private readonly AlertEngine _alerts;
    private readonly DiagnosticEngine _diagnostics;
    private readonly GameModeManager _gameMode;
    private readonly MonitoringHistory _history;
    private readonly SqliteHistoryStore _store;
    private readonly object _sync = new();
    private SentinelRuntimeSnapshot? _last;
    private IReadOnlyList<ProcessSnapshot> _processes = [];
    private StorageReadResult? _storageResult;
    private StartupScanResult? _startupResult;
    private DateTime? _nonCriticalUtc;
    private DateTime? _persistedUtc;
    private DateTime _lastPersistedSample = DateTime.MinValue;
    private (long Received, long Sent, DateTime Utc)? _network;

    public SentinelRuntime(HardwareManager hardware, StorageMonitor storage, StartupMonitor startup, AlertEngine alerts,
        DiagnosticEngine diagnostics, GameModeManager gameMode, MonitoringHistory history, SqliteHistoryStore store)
    {
        _hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _alerts = alerts ?? throw new ArgumentNullException(nameof(alerts));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _gameMode = gameMode ?? throw new ArgumentNullException(nameof(gameMode));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public SentinelRuntimeSnapshot Collect(DateTime? nowUtc = null, bool forceNonCriticalRefresh = false)
    {
        lock (_sync)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            var errors = new List<RuntimeCollectionError>();
            T Read<T>(string component, Func<T> read, T fallback)
            {
                try
                {
                    return read();
                }
                catch (Exception exception)
                {
                    errors.Add(new RuntimeCollectionError(now, component, exception.GetBaseException().Message));
                    return fallback;
                }
            }

            var refreshed = forceNonCriticalRefresh || _nonCriticalUtc is not { } last || _gameMode.ShouldCollectNonCritical(last, now);
            if (refreshed)
            {
                _processes = Read("Processes", () => ReadProcesses(now), []);
                _storageResult = Read("Storage", () => _storage.ReadSnapshot(forceNonCriticalRefresh), new StorageReadResult(now, false, [], null));
                _startupResult = Read("Startup", _startup.ReadSnapshot, new StartupScanResult(now, [], []));
                _nonCriticalUtc = now;
            }

            var hardware = Read("Hardware", _hardware.ReadSnapshot,
                new HardwareSnapshot(null, null, null, SensorReading.Unavailable, null, null, null, null, null, SensorReading.Unavailable));
            var drives = _storageResult!.Devices.SelectMany(device => device.Volumes).Where(volume => volume.TotalBytes > 0)
                .Select(volume => new DriveSnapshot(volume.RootPath, volume.Label ?? string.Empty, volume.TotalBytes!.Value / Gibibyte,
                    (volume.FreeBytes ?? 0) / Gibibyte, volume.UsedPercent ?? 0))
                .ToArray();
            // A memory or network reading that fails stays 0, which the diagnostic reports as unavailable.
            var (totalMemoryGb, usedMemoryGb, memoryLoadPercent) = Read("Memory", ReadMemory, (0d, 0d, 0d));
            var (download, upload) = Read("Network", () => ReadNetwork(now), (0d, 0d));
            var system = new SystemSnapshot(now.ToLocalTime(), hardware.CpuName ?? SystemSnapshot.Empty.CpuName, hardware.CpuLoadPercent,
                hardware.CpuTemperature.Value, hardware.CpuFrequencyMhz, hardware.GpuName ?? SystemSnapshot.Empty.GpuName, hardware.GpuLoadPercent,
                hardware.GpuFrequencyMhz, hardware.GpuTemperature.Value, hardware.GpuMemoryUsedMb, hardware.GpuMemoryTotalMb,
                totalMemoryGb, usedMemoryGb, memoryLoadPercent, download, upload, drives)
            {
                CpuPowerWatts = hardware.CpuPowerWatts,
                GpuPowerWatts = hardware.GpuPowerWatts,
            };

            var alerts = Read("Alerts", () => _alerts.Evaluate(system, _storageResult.Devices, _processes), _alerts.GetActiveAlerts());
            var diagnostic = _diagnostics.Run(system, alerts, _storageResult, _processes, _startupResult);
            _history.Add(system);

            var persisted = (_persistedUtc is not { } flushed || _gameMode.ShouldFlushHistory(flushed, now))
                && Read("History", () => Persist(alerts), false);
            if (persisted)
                _persistedUtc = now;

            return _last = new SentinelRuntimeSnapshot(now, system, _processes, _storageResult, _startupResult!, alerts, diagnostic,
                _gameMode.GetPolicy(), refreshed, _nonCriticalUtc, persisted, _persistedUtc, errors);
        }
    }

    public SentinelRuntimeSnapshot GetLastSnapshot() => Volatile.Read(ref _last) ?? Collect();

    /// <summary>
    /// Windows up to thirty minutes come from the in-memory history, longer ones from the database.
    /// </summary>
    public IReadOnlyList<MonitoringSample> GetMonitoringSamples(MonitoringWindow window)
        => window <= MonitoringWindow.ThirtyMinutes
            ? _history.GetSamples(window)
            : _store.GetMonitoringSamples(DateTime.UtcNow - window.ToTimeSpan(), DateTime.UtcNow);

    public GameModePolicy GetGameModePolicy() => _gameMode.GetPolicy();

    public GameModePolicy SetGameMode(bool enabled) => _gameMode.SetEnabled(enabled);

    /// <summary>
    /// Acknowledges the active alert and its stored copy; either one is enough.
    /// </summary>
    public bool AcknowledgeAlert(string alertId)
    {
        var active = _alerts.Acknowledge(alertId);
        try
        {
            return _store.AcknowledgeAlert(alertId) || active;
        }
        catch (Exception)
        {
            return active;
        }
    }

    public IReadOnlyList<SentinelAlert> GetAlertHistory(DateTime sinceUtc, int limit) => _store.GetAlerts(sinceUtc, limit);

    private bool Persist(IReadOnlyList<SentinelAlert> alerts)
    {
        foreach (var sample in _history.GetSamplesSince(_lastPersistedSample).Where(sample => sample.Timestamp > _lastPersistedSample))
        {
            _store.SaveMonitoringSample(sample);
            _lastPersistedSample = sample.Timestamp;
        }

        foreach (var alert in alerts)
            _store.SaveAlert(alert);
        return true;
    }

    /// <summary>
    /// The machine's memory as the .NET runtime measures it, on Windows and elsewhere. The runtime takes
    /// the memory load at each garbage collection, so a generation-0 collection first makes it current.
    /// </summary>
    private static (double TotalGb, double UsedGb, double LoadPercent) ReadMemory()
    {
        GC.Collect(0);
        var memory = GC.GetGCMemoryInfo();
        return (memory.TotalAvailableMemoryBytes / Gibibyte, memory.MemoryLoadBytes / Gibibyte,
            100d * memory.MemoryLoadBytes / memory.TotalAvailableMemoryBytes);
    }

    /// <summary>
    /// Bytes per second received and sent by the active interfaces other than loopback since the
    /// previous cycle; the first cycle has no earlier read and gives 0.
    /// </summary>
    private (double Download, double Upload) ReadNetwork(DateTime nowUtc)
    {
        var statistics = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => adapter.GetIPv4Statistics())
            .ToArray();
        long received = statistics.Sum(item => item.BytesReceived), sent = statistics.Sum(item => item.BytesSent);
        var previous = _network;
        _network = (received, sent, nowUtc);
        if (previous is not { } last || nowUtc <= last.Utc)
            return (0, 0);

        // An interface that goes down between two reads lowers the totals: that cycle reads 0.
        var seconds = (nowUtc - last.Utc).TotalSeconds;
        return (Math.Max(0, received - last.Received) / seconds, Math.Max(0, sent - last.Sent) / seconds);
    }

    /// <summary>
    /// Names and working sets of the running processes; a process that ends while it is read is
    /// left out.
    /// </summary>
    private static IReadOnlyList<ProcessSnapshot> ReadProcesses(DateTime nowUtc)
    {
        var snapshots = new List<ProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    snapshots.Add(new ProcessSnapshot(nowUtc, process.Id, process.ProcessName, null, process.WorkingSet64,
                        null, null, null, null, null, null, null));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        return snapshots;
    }
}
