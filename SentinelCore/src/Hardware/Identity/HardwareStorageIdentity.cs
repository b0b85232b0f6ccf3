namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Immutable storage identity component.
/// </summary>
public sealed record HardwareStorageIdentity(
    string Model,
    string Firmware,
    string BusType,
    Sentinel.Core.Storage.StorageDeviceKind DeviceKind,
    ulong? TotalBytes,
    bool IsSystemStorage);
