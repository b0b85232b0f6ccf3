namespace Sentinel.Core;

/// <summary>
/// Points diagnostics/operational files either to the real production
/// layout (LocalApplicationData/ProgramData) or to an isolated temporary
/// directory used only by automated tests.
/// </summary>
internal static class SentinelDiagnosticFiles
{
    /// <summary>
    /// Volatile so a redirect set by test setup on one thread is seen by readers on other threads;
    /// null means the production layout.
    /// </summary>
    private static volatile string? _redirectedRoot;

    public static string UserDirectory => _redirectedRoot is { } root
        ? Path.Combine(root, "User")
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo",
            "Sentinel");

    public static string CommonLogsDirectory => _redirectedRoot is { } root
        ? Path.Combine(root, "Logs")
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo",
            "Sentinel",
            "Logs");

    /// <summary>
    /// Appends text to <paramref name="path"/> (created on first use), after
    /// first rotating it to <c><paramref name="path"/>.1</c> (overwriting any
    /// previous backup) once it grows beyond <paramref name="maxBytes"/>.
    /// Rotation failures are ignored.
    /// </summary>
    internal static void AppendWithRotation(string path, string text, System.Text.Encoding encoding, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // Rotation happens only after the file already exceeds maxBytes, so the file can end
            // up larger than the limit by one append.
            if (info.Exists && info.Length > maxBytes)
            {
                File.Move(path, path + ".1", overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Runs even when rotation failed, so a locked or unmovable file keeps growing rather than
        // losing the line.
        File.AppendAllText(path, text, encoding);
    }

    internal static void RedirectForTests(string root) => _redirectedRoot = root;

    internal static bool IsRedirected => _redirectedRoot is not null;
}
