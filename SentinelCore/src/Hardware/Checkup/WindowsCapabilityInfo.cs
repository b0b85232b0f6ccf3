using System;

namespace Sentinel.Core.Hardware.Checkup
{
    /// <summary>
    /// Describes the windows capability.
    /// </summary>
    /// <param name="ProductName">The product name.</param>
    /// <param name="Edition">The edition.</param>
    /// <param name="Version">The version.</param>
    /// <param name="Build">The build.</param>
    /// <param name="Architecture">The architecture.</param>
    /// <param name="Is64BitOperatingSystem">A value indicating whether the value is 64-bit operating system.</param>
    /// <param name="RuntimeVersion">The runtime version.</param>
    public sealed record WindowsCapabilityInfo(
        string ProductName,
        string Edition,
        string Version,
        string Build,
        string Architecture,
        bool Is64BitOperatingSystem,
        string RuntimeVersion);
}
