using System.Security.Cryptography;
using System.Text;

namespace Sentinel.Core.Licensing;

public sealed record SentinelDeviceIdentity(
    string DeviceId,
    string MachineName,
    int SchemaVersion
);

public static class SentinelDeviceIdentityService
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Prefixing a fixed label keeps this hash distinct from any other SHA-256 of the same hardware
    /// hash.
    /// </summary>
    private const string DomainSeparator = "EldeVo.Sentinel.License.Device.v1|";

    /// <summary>
    /// Derives a stable, non-reversible enrollment identifier from an already
    /// verified critical-hardware hash.  The serial is invariant: Windows may
    /// change the host name without consuming a device slot.
    /// </summary>
    public static SentinelDeviceIdentity Create(
        string criticalHardwareSha256,
        string? machineName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(criticalHardwareSha256);
        // Trimming and upper-casing make "ab12" and " AB12 " produce the same identifier.
        var normalized = criticalHardwareSha256.Trim().ToUpperInvariant();
        var bytes = Encoding.UTF8.GetBytes(DomainSeparator + normalized);
        // Result is "SEN1-" followed by 64 uppercase hex digits of the SHA-256.
        var serial = "SEN1-" + Convert.ToHexString(SHA256.HashData(bytes));

        // The machine name is stored alongside but is not part of the hash, so renaming the host
        // keeps the same DeviceId.
        return new SentinelDeviceIdentity(
            serial,
            string.IsNullOrWhiteSpace(machineName)
                ? Environment.MachineName
                : machineName.Trim(),
            SchemaVersion);
    }
}
