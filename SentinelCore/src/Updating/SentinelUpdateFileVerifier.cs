/*
 * Hashes a file with SHA-256 and compares the result to an expected 64-character hex digest. It
 * returns false on a mismatch or on a malformed expected value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Updating;

public static class SentinelUpdateFileVerifier
{
    private static readonly Regex Sha256Regex = new(
        "^[A-Fa-f0-9]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<bool> VerifySha256Async(
        string filePath,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);
        // A malformed expected digest yields false rather than an exception; only null or blank
        // arguments throw.
        if (!Sha256Regex.IsMatch(expectedSha256)) return false;

        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        var hex = Convert.ToHexString(hash);
        // Convert.ToHexString emits uppercase hex, so the comparison ignores case and accepts
        // lowercase digests.
        return string.Equals(
            hex,
            expectedSha256,
            StringComparison.OrdinalIgnoreCase);
    }
}
