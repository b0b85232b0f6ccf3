using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Reads the staged INF next to its installed copy, from the Windows tree.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this exists.</b> <see cref="WindowsPnpDriverStore"/> tracks only a
/// driver's <i>date</i>, and two catalogue entries for one device share a
/// date — AMD's chipset record and its GPIO record both carry 27.07.2017.
/// Deciding from that too-coarse a date manufactured an offer that should not
/// exist. The package the bundle actually stages is the measurement, and it
/// stays put after setup: Windows keeps the installed INF under its INF directory.
/// </para>
/// <para>
/// <b>Bounds.</b> A fixed Windows directory, an INF-name match, a 16 MiB cap on
/// an inert ASCII manifest. Any failure returns <see langword="null"/>, which
/// elects the update path as before; nothing any caller already trusts depends on
/// this reader throwing, and nothing on it steers an install.
/// </para>
/// </remarks>
public sealed class WindowsInfReader : IInfReader
    {
    /// <summary>INF member names: a plain name, no separators, the extension Windows stages.</summary>
    private static readonly Regex SafeName = new(
        @"^[A-Za-z0-9_.\-]{1,64}\.inf$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Upper bound on a manifest read; real staged INFs are a few KiB.</summary>
    private const long MaximumBytes = 16L << 20;

    /// <inheritdoc />
    public string? ReadInf(string infName)
        {
        // Rejects separators and ".." paths before the name reaches Path.Combine, so only files
        // directly under the Windows INF folder can be read.
        if (string.IsNullOrWhiteSpace(infName) || !SafeName.IsMatch(infName.Trim()))
            return null;

        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "INF",
            infName.Trim());

        try
            {
            FileInfo info = new(path);
            // Files that are missing or larger than 16 MiB give null, not an exception, so callers
            // treat them like an unreadable INF.
            return info is not null && info.Exists && info.Length <= MaximumBytes
                ? File.ReadAllText(path)
                : null;
            }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            // Only I/O and access errors are absorbed; any other exception reaches the caller.
            return null;
            }
        }
    }
