/*
 * Holds the drive type and health grade; Unknown is first in both, so it is the default.
 */
namespace Sentinel.Core.Storage;

public enum StorageDeviceKind
{
    Unknown,
    HardDiskDrive,
    SolidStateDrive,
    Nvme
}

public enum StorageHealthStatus
{
    Unknown,
    Good,
    Caution,
    Bad
}
