namespace Sentinel.Core.Updating;

/// <summary>
/// Stages a copy of the folder holding the elevated bootstrapper into a
/// working subfolder under the updates root and launches that copy instead,
/// so the installed folders can be replaced while the bootstrapper runs.
/// </summary>
public static class SentinelUpdateBootstrapperStaging
{
    private const string StagingFolderName = "BootstrapperRun";

    /// <summary>
    /// Copies the directory that contains <paramref name="installedExePath"/>
    /// into a fresh, uniquely-named subfolder of
    /// <c>&lt;updatesRoot&gt;\BootstrapperRun\&lt;guid&gt;\</c> and returns the
    /// staged EXE path to launch instead of <paramref name="installedExePath"/>.
    /// Best effort: any failure falls back to <paramref name="installedExePath"/>
    /// unchanged.
    /// </summary>
    public static string StageForLaunch(string installedExePath, string updatesRoot)
    {
        try
        {
            // A bare file name has no directory; the installed path is then launched unchanged.
            var sourceDir = Path.GetDirectoryName(installedExePath);
            if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
            {
                return installedExePath;
            }

            var stagingRoot = Path.Combine(updatesRoot, StagingFolderName);
            // Pruned before creating the new folder, so leftovers of earlier runs never pile up.
            PruneStaleStagingFolders(stagingRoot);

            // A fresh GUID folder per launch keeps this copy apart from a staging folder still
            // locked by another run.
            var destinationDir = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
            CopyDirectory(sourceDir, destinationDir);

            var candidate = Path.Combine(destinationDir, Path.GetFileName(installedExePath));
            // If the copy lacks the executable, the installed path is used instead.
            return File.Exists(candidate) ? candidate : installedExePath;
        }
        catch
        {
            return installedExePath;
        }
    }

    private static void PruneStaleStagingFolders(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return;
        }

        foreach (var stale in Directory.GetDirectories(stagingRoot))
        {
            try
            {
                Directory.Delete(stale, recursive: true);
            }
            catch
            {
                // Best-effort: another live run may still hold files in it.
            }
        }
    }

    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        // Directories are created first so empty folders of the source are also copied.
        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(destinationDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var destination = Path.Combine(destinationDir, relative);
            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwrite matters only if a file already exists in this new folder.
            File.Copy(file, destination, overwrite: true);
        }
    }
}
