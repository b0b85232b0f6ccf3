namespace Sentinel.Core.Services;

/// <summary>
/// Resolves the LocalAppData directory that belongs to a real interactive
/// Windows profile under <c>%SystemDrive%\Users</c>.
/// </summary>
/// <remarks>
/// The resolver is file-system-based: it enumerates
/// <c>%SystemDrive%\Users\*</c> and keeps each directory that contains
/// <c>AppData\Local</c>. When several candidates remain, the one whose
/// <c>NTUSER.DAT</c> was written most recently wins (falling back to the
/// directory's own last write time).
/// Built-in profile aliases (Public, Default, Default User, All Users,
/// Systemprofile, LocalService, NetworkService) are excluded.
/// </remarks>
public static class InteractiveUserProfileResolver
{
    private static readonly string[] ExcludedProfileNames =
    {
        "Public",
        "Default",
        "Default User",
        "All Users",
        "Systemprofile",
        "LocalService",
        "NetworkService"
    };

    /// <summary>
    /// Returns the absolute path of the LocalAppData directory belonging to
    /// the most-recently active interactive user profile found under
    /// <c>%SystemDrive%\Users</c>, or <c>null</c> if no valid candidate exists.
    /// </summary>
    public static string? TryGetInteractiveUserLocalAppData()
    {
        try
        {
            // If SystemDrive is unset, "C:" is assumed, giving "C:\Users".
            var candidateUserProfileRoot = Path.Combine(
                (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\",
                "Users");

            if (!Directory.Exists(candidateUserProfileRoot))
                return null;

            var profileDirectories = new DirectoryInfo(candidateUserProfileRoot)
                .GetDirectories()
                .Where(directory =>
                    !ExcludedProfileNames.Contains(
                        directory.Name,
                        StringComparer.OrdinalIgnoreCase)
                    && Directory.Exists(Path.Combine(
                        directory.FullName,
                        "AppData",
                        "Local")))
                .ToArray();

            if (profileDirectories.Length == 0)
                return null;

            // With several profiles, the most recent NTUSER.DAT write wins. A single candidate
            // skips those file-time queries.
            var bestProfileDirectory = profileDirectories.Length == 1
                ? profileDirectories[0]
                : profileDirectories
                    .OrderByDescending(LastRealActivityUtc)
                    .First();

            return Path.Combine(
                bestProfileDirectory.FullName,
                "AppData",
                "Local");
        }
        catch
        {
            // Best-effort resolver: any unexpected failure is treated as
            // "no interactive profile found".
            return null;
        }
    }

    /// <summary>
    /// NTUSER.DAT changes when the user's registry hive is written, so its time tracks recent logon
    /// activity better than the directory's own time.
    /// </summary>
    private static DateTime LastRealActivityUtc(DirectoryInfo profileDirectory)
    {
        var ntuserDatPath = Path.Combine(
            profileDirectory.FullName,
            "NTUSER.DAT");

        return File.Exists(ntuserDatPath)
            ? File.GetLastWriteTimeUtc(ntuserDatPath)
            : profileDirectory.LastWriteTimeUtc;
    }
}
