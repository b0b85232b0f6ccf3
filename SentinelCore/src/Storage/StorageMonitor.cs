/*
 * Builds point-in-time snapshots of the machine's physical disks and their lettered volumes. The
 * primary source is DiskInfoToolkit, and Windows storage WMI classes are the fallback when the
 * toolkit lists no disks. ReadSnapshot caches each result and rebuilds it only after the minimum
 * interval has passed, or when a refresh is forced. Per-disk and per-volume failures do not abort
 * the read; they become error strings joined with " | " on the snapshot and on the overall result.
 * Every toolkit call is serialized through one static lock shared by all instances.
 */
using System.Management;
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using Sentinel.Core.Hardware.Sensors;

namespace Sentinel.Core.Storage;

public sealed class StorageMonitor
{
    /// <summary>
    /// Shared by every instance because StorageManager is reached statically; Storage.Update is
    /// also taken under it, one disk at a time.
    /// </summary>
    private static readonly object ToolkitSync = new();
    private readonly TimeSpan _minimumRefreshInterval;
    /// <summary>
    /// Set before the attempt, so a failed initialization is never retried by this instance.
    /// </summary>
    private bool _initializationAttempted;
    private string? _initializationError;
    private StorageReadResult? _lastResult;
    private readonly object _sync = new();
    private DateTime _lastReadUtc = DateTime.MinValue;

    public StorageMonitor(TimeSpan? minimumRefreshInterval = null)
    {
        // Null means 5 seconds. Zero makes every call read anew, because now minus the last read
        // is never below zero.
        _minimumRefreshInterval = minimumRefreshInterval ?? TimeSpan.FromSeconds(5);
        if (_minimumRefreshInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumRefreshInterval));
        }
    }

    public StorageReadResult ReadSnapshot(bool forceRefresh = false)
    {
        // Lock order is _sync and then ToolkitSync inside ReadSnapshotCore; nothing here takes
        // them the other way round.
        lock (_sync)
        {
            DateTime now = DateTime.UtcNow;
            // With a 5 s interval, a read at t serves cached calls at t+3 s and reads again at t+6
            // s. The first call always reads because _lastResult is null.
            if (!forceRefresh
                && _lastResult is not null
                && now - _lastReadUtc < _minimumRefreshInterval)
            {
                return _lastResult;
            }

            // A failed result (ok false) is cached the same way as a good one until the interval
            // expires.
            _lastResult = ReadSnapshotCore();
            _lastReadUtc = now;
            return _lastResult;
        }
    }

    private StorageReadResult ReadSnapshotCore()
    {
        // Snapshots carry local time, while the throttle uses UTC, so clock adjustments do not
        // affect caching.
        DateTime timestamp = DateTime.Now;
        IReadOnlyList<DiskInfoToolkit.Storage> storages;
        List<StorageSnapshot> snapshots;
        List<string> errors;
        bool ok;
        string? error;

        lock (ToolkitSync)
        {
            EnsureInitialized();
            try
            {
                // ToArray copies the list, so the per-disk loop below can run outside ToolkitSync
                // without seeing later reloads.
                storages = DiskInfoToolkit.StorageManager.Storages?.ToArray() ?? [];
            }
            catch (Exception exception)
            {
                // A failure while listing returns a failed result at once; the WMI fallback is not
                // tried in that case.
                string message = Describe(exception);
                return new StorageReadResult(timestamp, false, [], message);
            }
        }

        // The fallback runs only when the toolkit lists zero disks, and its result counts as ok
        // when at least one disk was found.
        if (storages.Count == 0)
        {
            IReadOnlyList<StorageSnapshot> windowsSnapshots = ReadWindowsStorageFallback(
                timestamp,
                out string? windowsError);
            return new StorageReadResult(
                timestamp,
                windowsSnapshots.Count > 0,
                windowsSnapshots,
                windowsError);
        }

        snapshots = new List<StorageSnapshot>(storages.Count);
        errors = [];
        foreach (DiskInfoToolkit.Storage storage in storages)
        {
            // A null snapshot means that disk failed entirely. A non-null snapshot may still carry
            // an error if its refresh failed.
            StorageSnapshot? snapshot = ReadStorage(storage, timestamp, out string? storageError);
            if (snapshot is not null)
            {
                snapshots.Add(snapshot);
            }

            if (!string.IsNullOrWhiteSpace(storageError))
            {
                errors.Add(storageError);
            }
        }

        // The read is ok when any disk produced a snapshot, even if others added errors.
        ok = snapshots.Count > 0;
        error = errors.Count == 0 ? null : string.Join(" | ", errors);
        return new StorageReadResult(timestamp, ok, snapshots, error);
    }

    /// <summary>
    /// Only asks the toolkit to load disks when its list is still null; an existing list is left as
    /// is.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initializationAttempted)
        {
            return;
        }

        _initializationAttempted = true;
        try
        {
            if (DiskInfoToolkit.StorageManager.Storages is null)
            {
                DiskInfoToolkit.StorageManager.ReloadStorages();
            }
        }
        catch (Exception exception)
        {
            _initializationError = Describe(exception);
        }
    }

    /// <summary>
    /// Returns null and sets error only when building the snapshot itself throws. A failed Update
    /// is reported but the snapshot is still built.
    /// </summary>
    private static StorageSnapshot? ReadStorage(
        DiskInfoToolkit.Storage storage,
        DateTime timestamp,
        out string? error)
    {
        error = null;
        try
        {
            try
            {
                lock (ToolkitSync)
                {
                    storage.Update();
                }
            }
            catch (Exception exception)
            {
                // Recorded but not rethrown, so the snapshot below uses whatever values the
                // storage object already holds.
                error = $"PhysicalDrive{storage.DriveNumber}: {Describe(exception)}";
            }

            // Each value is checked before storing: an out-of-range temperature or life becomes
            // null, zero counters become null, and a size of zero or less becomes null.
            int driveNumber = storage.DriveNumber;
            SmartInfo? smart = storage.Smart;
            double? temperature = ValidateTemperature(smart?.Temperature);
            int? life = ValidateLife(smart?.Life);

            return new StorageSnapshot(
                Timestamp: timestamp,
                PhysicalDriveNumber: driveNumber,
                DevicePath: NullIfWhiteSpace(storage.PhysicalPath),
                Model: NullIfWhiteSpace(storage.Model),
                Firmware: NullIfWhiteSpace(storage.FirmwareRev ?? storage.Firmware),
                BusType: FormatBusType(storage.BusType),
                DeviceKind: GetDeviceKind(storage),
                TotalBytes: storage.TotalSize > 0 ? storage.TotalSize : null,
                TemperatureCelsius: temperature,
                RemainingLifePercent: life,
                HealthStatus: GetHealthStatus(smart?.DiskStatus),
                PowerOnHours: ValidatePositive(smart?.MeasuredPowerOnHours),
                PowerCycleCount: ValidatePositive(smart?.PowerOnCount),
                Volumes: ReadVolumes(storage),
                ReadError: error);
        }
        catch (Exception exception)
        {
            error = Describe(exception);
            return null;
        }
    }

    /// <summary>
    /// Queries MSFT_PhysicalDisk and, for each disk, its reliability counter and its partitions.
    /// Disk-level errors are prefixed with the drive number.
    /// </summary>
    private static IReadOnlyList<StorageSnapshot> ReadWindowsStorageFallback(
        DateTime timestamp,
        out string? error)
    {
        List<string> errors = [];
        List<StorageSnapshot> snapshots = [];

        try
        {
            // This connected scope is reused for the partition queries of every disk.
            ManagementScope storageScope = new(@"\\.\root\Microsoft\Windows\Storage");
            storageScope.Connect();

            using ManagementObjectSearcher searcher = new(
                storageScope,
                new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));
            using ManagementObjectCollection disks = searcher.Get();

            foreach (ManagementObject physicalDisk in disks)
            {
                // Each enumerated WMI object is disposed after its properties are read.
                using (physicalDisk)
                {
                    // Disks whose DeviceId is missing or not convertible to int are skipped
                    // without an error.
                    int? driveNumber = ReadInt32(physicalDisk, "DeviceId");
                    if (driveNumber is null)
                    {
                        continue;
                    }

                    int? busType = ReadInt32(physicalDisk, "BusType");
                    int? mediaType = ReadInt32(physicalDisk, "MediaType");
                    int? healthStatus = ReadInt32(physicalDisk, "HealthStatus");
                    (
                        double? temperature,
                        int? life,
                        ulong? powerOnHours,
                        ulong? powerOnCount,
                        string? reliabilityError) = ReadWindowsReliability(physicalDisk);
                    if (reliabilityError is not null)
                    {
                        errors.Add($"PhysicalDrive{driveNumber.Value}: {reliabilityError}");
                    }

                    IReadOnlyList<StorageVolumeSnapshot> volumes = ReadWindowsVolumes(
                        storageScope,
                        driveNumber.Value,
                        out string? volumeError);
                    if (volumeError is not null)
                    {
                        errors.Add($"PhysicalDrive{driveNumber.Value}: {volumeError}");
                    }

                    // ReadError merges both sub-errors. If only one is set, it is used alone; if
                    // both are set, the result is "reliability | volume".
                    snapshots.Add(new StorageSnapshot(
                        Timestamp: timestamp,
                        PhysicalDriveNumber: driveNumber.Value,
                        DevicePath: $@"\\.\PHYSICALDRIVE{driveNumber.Value}",
                        Model: ReadString(physicalDisk, "FriendlyName"),
                        Firmware: ReadString(physicalDisk, "FirmwareVersion"),
                        BusType: FormatWindowsBusType(busType),
                        DeviceKind: GetWindowsDeviceKind(busType, mediaType),
                        TotalBytes: ReadUInt64(physicalDisk, "Size"),
                        TemperatureCelsius: temperature,
                        RemainingLifePercent: life,
                        HealthStatus: GetWindowsHealthStatus(healthStatus),
                        PowerOnHours: powerOnHours,
                        PowerCycleCount: powerOnCount,
                        Volumes: volumes,
                        ReadError: reliabilityError is null
                            ? volumeError
                            : volumeError is null
                                ? reliabilityError
                                : $"{reliabilityError} | {volumeError}"));
                }
            }

            // Collected errors win. With no errors and no disks, a fixed message is returned so
            // the caller still gets a reason for ok being false.
            error = errors.Count > 0
                ? string.Join(" | ", errors)
                : snapshots.Count == 0
                    ? "MSFT_PhysicalDisk n'a retourné aucun disque physique."
                    : null;
        }
        catch (Exception exception)
        {
            // An exception mid-loop keeps the snapshots already built and any errors gathered
            // before it.
            errors.Add($"MSFT_PhysicalDisk: {Describe(exception)}");
            error = string.Join(" | ", errors);
        }

        return snapshots;
    }

    /// <summary>
    /// Follows the WMI association from the disk to its reliability counters and reads only the
    /// first counter returned. On failure, all values are null and only the error text is set.
    /// </summary>
    private static (
        double? Temperature,
        int? Life,
        ulong? PowerOnHours,
        ulong? PowerOnCount,
        string? Error) ReadWindowsReliability(ManagementObject physicalDisk)
    {
        try
        {
            // The relative path is embedded in braces in the ASSOCIATORS OF query, so an empty
            // path is rejected first.
            string? physicalDiskPath = physicalDisk.Path.RelativePath;
            if (string.IsNullOrWhiteSpace(physicalDiskPath))
            {
                throw new InvalidOperationException("Chemin WMI du disque physique absent.");
            }

            using ManagementObjectSearcher searcher = new(
                physicalDisk.Scope,
                new ObjectQuery(
                    $"ASSOCIATORS OF {{{physicalDiskPath}}} " +
                    "WHERE AssocClass = MSFT_PhysicalDiskToStorageReliabilityCounter " +
                    "ResultClass = MSFT_StorageReliabilityCounter"));
            using ManagementObjectCollection counters = searcher.Get();
            foreach (ManagementObject counter in counters)
            {
                using (counter)
                {
                    int? wear = ReadInt32(counter, "Wear");
                    double? temperature = ValidateTemperature(
                        ReadInt32(counter, "Temperature"));
                    // Wear counts up from 0 to 100, so remaining life is its complement: a Wear of
                    // 12 gives 88. Values outside 0 to 100 give null.
                    int? life = wear is not null and >= 0 and <= 100
                        ? 100 - wear.Value
                        : null;
                    ulong? powerOnHours = ReadUInt64(
                        counter,
                        "PowerOnHours",
                        allowZero: true);
                    // Zero is kept here, unlike in the toolkit path. StartStopCycleCount is used
                    // when PowerCycleCount is absent or unreadable.
                    ulong? powerOnCount = ReadUInt64(
                        counter,
                        "PowerCycleCount",
                        allowZero: true)
                        ?? ReadUInt64(
                            counter,
                            "StartStopCycleCount",
                            allowZero: true);

                    return (temperature, life, powerOnHours, powerOnCount, null);
                }
            }

            return (
                null,
                null,
                null,
                null,
                "Windows n'a retourné aucun compteur SMART/fiabilité associé.");
        }
        catch (Exception exception)
        {
            return (
                null,
                null,
                null,
                null,
                $"MSFT_StorageReliabilityCounter: {Describe(exception)}");
        }
    }

    /// <summary>
    /// Maps partitions with a drive letter on one disk number to volume snapshots. The list is
    /// deduplicated and sorted by root, and partial results are kept if the query fails.
    /// </summary>
    private static IReadOnlyList<StorageVolumeSnapshot> ReadWindowsVolumes(
        ManagementScope scope,
        int driveNumber,
        out string? error)
    {
        List<StorageVolumeSnapshot> volumes = [];
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
        error = null;

        try
        {
            using ManagementObjectSearcher searcher = new(
                scope,
                new ObjectQuery(
                    "SELECT DriveLetter FROM MSFT_Partition " +
                    $"WHERE DiskNumber = {driveNumber}"));
            using ManagementObjectCollection partitions = searcher.Get();

            foreach (ManagementObject partition in partitions)
            {
                using (partition)
                {
                    string? driveLetter = ReadString(partition, "DriveLetter");
                    // Accepts only a single character that uppercases to A through Z; empty or
                    // other letters are skipped.
                    if (driveLetter is not { Length: 1 } letter
                        || char.ToUpperInvariant(letter[0]) is < 'A' or > 'Z')
                    {
                        continue;
                    }

                    string root = $"{char.ToUpperInvariant(letter[0])}:\\";
                    // Two partitions reporting the same letter produce one volume.
                    if (roots.Add(root))
                    {
                        volumes.Add(ReadVolume(root));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            error = $"MSFT_Partition: {Describe(exception)}";
        }

        return volumes
            .OrderBy(volume => volume.RootPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Toolkit counterpart of ReadWindowsVolumes. It keeps partition order, does not sort, and
    /// treats null Partitions as none.
    /// </summary>
    private static IReadOnlyList<StorageVolumeSnapshot> ReadVolumes(DiskInfoToolkit.Storage storage)
    {
        List<StorageVolumeSnapshot> volumes = new();
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);

        foreach (Partition partition in storage.Partitions ?? new List<Partition>())
        {
            if (partition.DriveLetter is not { } driveLetter)
            {
                continue;
            }

            string root = $"{driveLetter}:\\";
            if (!roots.Add(root))
            {
                continue;
            }

            volumes.Add(ReadVolume(root));
        }

        return volumes;
    }

    /// <summary>
    /// Never throws. A drive that is not ready, or any exception, yields a snapshot with only
    /// RootPath set.
    /// </summary>
    private static StorageVolumeSnapshot ReadVolume(string root)
    {
        try
        {
            DriveInfo drive = new(root);
            if (!drive.IsReady)
            {
                return new StorageVolumeSnapshot(root, null, null, null, null, null);
            }

            // A size of zero or less becomes null, which also makes UsedPercent null.
            ulong? total = drive.TotalSize <= 0
                ? null
                : checked((ulong)drive.TotalSize);
            ulong? free = drive.AvailableFreeSpace < 0
                ? null
                : checked((ulong)drive.AvailableFreeSpace);
            // Example: total 500 and free 125 gives (500-125)/500*100 = 75. Math.Min keeps the
            // subtraction from wrapping if free exceeds total, giving 0 instead.
            double? usedPercent = total is null || free is null
                ? null
                : (double)(total.Value - Math.Min(total.Value, free.Value))
                    / total.Value * 100.0;

            return new StorageVolumeSnapshot(
                RootPath: root,
                Label: NullIfWhiteSpace(drive.VolumeLabel),
                FileSystem: NullIfWhiteSpace(drive.DriveFormat),
                TotalBytes: total,
                FreeBytes: free,
                UsedPercent: usedPercent);
        }
        catch
        {
            return new StorageVolumeSnapshot(root, null, null, null, null, null);
        }
    }

    /// <summary>
    /// The NVMe checks come first, so an NVMe disk is never reported as a plain SSD.
    /// </summary>
    private static StorageDeviceKind GetDeviceKind(DiskInfoToolkit.Storage storage)
    {
        if (storage.IsNVMe || storage.BusType == StorageBusType.BusTypeNvme)
        {
            return StorageDeviceKind.Nvme;
        }

        return storage.IsSSD
            ? StorageDeviceKind.SolidStateDrive
            : StorageDeviceKind.HardDiskDrive;
    }

    /// <summary>
    /// A null status or any other value maps to Unknown.
    /// </summary>
    private static StorageHealthStatus GetHealthStatus(DiskStatus? status) => status switch
    {
        DiskStatus.Good => StorageHealthStatus.Good,
        DiskStatus.Caution => StorageHealthStatus.Caution,
        DiskStatus.Bad => StorageHealthStatus.Bad,
        _ => StorageHealthStatus.Unknown
    };

    /// <summary>
    /// The range rule lives in SensorValueValidator; rejected values become null rather than being
    /// clamped.
    /// </summary>
    private static double? ValidateTemperature(int? value)
    {
        if (value is null)
        {
            return null;
        }

        double temperature = value.Value;
        return SensorValueValidator.IsValidTemperature(temperature)
            ? temperature
            : null;
    }

    /// <summary>
    /// The toolkit's signed life value is kept only within 0 to 100.
    /// </summary>
    private static int? ValidateLife(sbyte? value)
        => value is >= 0 and <= 100 ? value.Value : null;

    /// <summary>
    /// Zero is treated as unreported and becomes null.
    /// </summary>
    private static ulong? ValidatePositive(ulong? value)
        => value is > 0 ? value : null;

    /// <summary>
    /// Strips the enum prefix: BusTypeNvme becomes "Nvme". The unknown value becomes null.
    /// </summary>
    private static string? FormatBusType(StorageBusType busType)
        => busType == StorageBusType.BusTypeUnknown
            ? null
            : busType.ToString().Replace("BusType", string.Empty);

    /// <summary>
    /// Bus type 17 is the value FormatWindowsBusType labels NVMe, and it is checked before media
    /// type. Other disks are classified by media type, with unmatched or null values as Unknown.
    /// </summary>
    private static StorageDeviceKind GetWindowsDeviceKind(int? busType, int? mediaType)
    {
        if (busType == 17)
        {
            return StorageDeviceKind.Nvme;
        }

        return mediaType switch
        {
            3 => StorageDeviceKind.HardDiskDrive,
            4 => StorageDeviceKind.SolidStateDrive,
            _ => StorageDeviceKind.Unknown
        };
    }

    /// <summary>
    /// Null and unmatched codes map to Unknown.
    /// </summary>
    private static StorageHealthStatus GetWindowsHealthStatus(int? status) => status switch
    {
        0 => StorageHealthStatus.Good,
        1 => StorageHealthStatus.Caution,
        2 => StorageHealthStatus.Bad,
        _ => StorageHealthStatus.Unknown
    };

    /// <summary>
    /// Codes not listed, including null, give null so that BusType stays unset.
    /// </summary>
    private static string? FormatWindowsBusType(int? busType) => busType switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        15 => "Virtual",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => null
    };

    /// <summary>
    /// A missing property throws in the indexer; that case and blank text both become null.
    /// </summary>
    private static string? ReadString(ManagementBaseObject source, string propertyName)
    {
        try
        {
            return NullIfWhiteSpace(Convert.ToString(source[propertyName]));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Conversion overflow or an unconvertible type returns null instead of throwing.
    /// </summary>
    private static int? ReadInt32(ManagementBaseObject source, string propertyName)
    {
        try
        {
            object? value = source[propertyName];
            return value is null ? null : Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Negative values fail Convert.ToUInt64 and return null. Zero returns null unless allowZero is
    /// set.
    /// </summary>
    private static ulong? ReadUInt64(
        ManagementBaseObject source,
        string propertyName,
        bool allowZero = false)
    {
        try
        {
            object? value = source[propertyName];
            if (value is null)
            {
                return null;
            }

            ulong result = Convert.ToUInt64(value);
            return !allowZero && result == 0 ? null : result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed text, so padded model or firmware strings are stored without surrounding
    /// spaces.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Uses the innermost exception so wrapped failures show their real cause, formatted as
    /// "TypeName: message".
    /// </summary>
    private static string Describe(Exception exception)
    {
        Exception root = exception.GetBaseException();
        return $"{root.GetType().Name}: {root.Message}";
    }
}

/// <summary>
/// Per-volume sizes in bytes and used space as 0 to 100. Every field except RootPath is null when
/// the volume could not be read.
/// </summary>
public sealed record StorageVolumeSnapshot(
    string RootPath,
    string? Label,
    string? FileSystem,
    ulong? TotalBytes,
    ulong? FreeBytes,
    double? UsedPercent);
