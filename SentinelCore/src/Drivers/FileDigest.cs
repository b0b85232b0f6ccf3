using System.Security.Cryptography;

namespace Sentinel.Core.Drivers;

/// <summary>A file's SHA-256 as an uppercase hexadecimal string, read without the whole file in memory.</summary>
public static class FileDigest
{
    public static string Sha256Hex(string path)
    {
        // The stream is hashed as it is read, so memory use does not grow with the file's size.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
