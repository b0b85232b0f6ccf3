/*
 * Lists fixed and removable drives with their size, label, format and readiness, and flags the
 * drive that holds Windows as the system volume.
 */
namespace Sentinel.Core.CleaningV1.Services;

using System;
using System.Collections.Generic;
using System.IO;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

public sealed class VolumeDiscoveryService : IVolumeDiscoveryService
{
    public IReadOnlyList<DiskVolumeInfo> GetAvailableVolumes()
    {
        // The Windows folder's root, for example C:\, compared with each drive name, ignoring
        // case, to mark the system volume.
        string? systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        var result = new List<DiskVolumeInfo>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            bool ready;
            // If IsReady throws an IOException, the drive counts as not ready instead of ending
            // the listing.
            try
            {
                ready = drive.IsReady;
            }
            catch (IOException)
            {
                ready = false;
            }

            // Only Fixed and Removable drives are kept; network, optical and other types are
            // skipped.
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                continue;

            // A drive that is not ready is still listed, with zero sizes, no label and an empty
            // format.
            result.Add(new DiskVolumeInfo
            {
                RootPath = drive.Name,
                VolumeLabel = ready ? SafeGetLabel(drive) : null,
                TotalSizeBytes = ready ? drive.TotalSize : 0,
                FreeSizeBytes = ready ? drive.AvailableFreeSpace : 0,
                DriveFormat = ready ? SafeGetFormat(drive) : string.Empty,
                IsReady = ready,
                IsSystemVolume = string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase),
            });
        }

        return result;
    }

    /// <summary>
    /// These reads return null or empty on an IOException, which can still occur after the
    /// readiness check.
    /// </summary>
    private static string? SafeGetLabel(DriveInfo drive)
    {
        try
        {
            return drive.VolumeLabel;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string SafeGetFormat(DriveInfo drive)
    {
        try
        {
            return drive.DriveFormat;
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }
}
