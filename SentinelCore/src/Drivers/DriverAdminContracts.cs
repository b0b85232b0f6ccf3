namespace Sentinel.Core.Drivers;

/// <summary>Installs one proposed update by its source's route.</summary>
public interface ICandidateInstaller
{
    Task<DriverInstallResult> InstallAsync(UpdateCandidate candidate, bool runFromLiveMedia, IProgress<DriverInstallProgress>? progress,
        RestorePointOutcome? sharedRestorePoint, CancellationToken cancellationToken);
}

/// <summary>Installs Windows Update drivers by update id (service side).</summary>
public interface IWindowsUpdateInstallApi
{
    WindowsUpdateInstallOutcome Install(IReadOnlyList<string> updateIds, Action<string, int> progress, CancellationToken cancellationToken);
}

/// <summary>Installs a Microsoft Update Catalog driver for one hardware id (service side).</summary>
public interface ICatalogInstallApi
{
    CatalogInstallOutcome Install(string updateId, string hardwareId, Action<string, int> progress, CancellationToken cancellationToken);
}

/// <summary>Starts a Windows Update driver job in the Sentinel Service and follows it (application side).</summary>
public interface IWindowsUpdateInstallClient
{
    Task<(string? JobId, string? Refusal)> StartAsync(Identifier<string> updateId, CancellationToken cancellationToken);

    Task<WindowsUpdateJobState?> GetStatusAsync(string jobId, CancellationToken cancellationToken);
}

/// <summary>Starts a catalog driver job in the Sentinel Service and follows it (application side).</summary>
public interface ICatalogInstallClient
{
    Task<(string? JobId, string? Refusal)> StartCatalogAsync(string updateId, string hardwareId, CancellationToken cancellationToken);

    Task<WindowsUpdateJobState?> GetStatusAsync(string jobId, CancellationToken cancellationToken);
}

/// <summary>Asks the Sentinel Service to remove a driver-store package (application side).</summary>
public interface IDriverPackageClient
{
    Task<(bool Removed, string? Detail)> RemovePackageAsync(string publishedName, string originalName, string version, CancellationToken cancellationToken);
}
