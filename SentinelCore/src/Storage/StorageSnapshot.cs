/*
 * Data carriers for drive readings: StorageSnapshot describes one physical drive with its volumes
 * and a per-drive read error, and StorageReadResult groups the drives from one read with a
 * timestamp, an availability flag and an overall error.
 */
using System.Management;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Sentinel.Core.Storage;

public sealed record StorageSnapshot(
    DateTime Timestamp,
    int PhysicalDriveNumber,
    string DevicePath,
    string Model,
    string Firmware,
    string BusType,
    StorageDeviceKind DeviceKind,
    ulong? TotalBytes,
    double? TemperatureCelsius,
    int? RemainingLifePercent,
    StorageHealthStatus HealthStatus,
    ulong? PowerOnHours,
    ulong? PowerCycleCount,
    IReadOnlyList<StorageVolumeSnapshot> Volumes,
    string ReadError);

public sealed record StorageReadResult(
    DateTime Timestamp,
    bool IsAvailable,
    IReadOnlyList<StorageSnapshot> Devices,
    string? Error);
