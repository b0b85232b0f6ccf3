using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>Exposes the mounted volumes the user can select for deep analysis.</summary>
public interface IVolumeDiscoveryService
{
    /// <summary>All volumes available for selection.</summary>
    IReadOnlyList<DiskVolumeInfo> GetAvailableVolumes();
}
