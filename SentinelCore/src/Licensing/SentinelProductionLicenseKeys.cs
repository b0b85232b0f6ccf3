/*
 * Holds the identifier and PEM text of the production licensing public key; as const values they
 * are copied into any assembly that references them, so a change needs those assemblies rebuilt.
 */
namespace Sentinel.Core.Licensing;

public static class SentinelProductionLicenseKeys
{
    public const string KeyId = "sentinel-prod-2026-01";

    /// <summary>
    /// The PEM lines are joined with CRLF, and the footer line has no trailing line break.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUCtgaNsdtON85vLw6lCpmCaGvWEk\r\n" +
        "rXgCmVc73oIMVY2jU/NosUy2NWlOWkw4Zpm9N2xIEBDauSX/50Fo6iB6lQ==\r\n" +
        "-----END PUBLIC KEY-----";
}
