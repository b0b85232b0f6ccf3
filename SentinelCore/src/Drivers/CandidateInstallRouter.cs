namespace Sentinel.Core.Drivers;

/// <summary>
/// Board product name from WMI (Win32_BaseBoard). The product string drives the AMD
/// chipset source. Read-only.
/// </summary>
public sealed class WmiBoardReader : IBoardReader
{
    /// <summary>
    /// Product name of the first board that reports one (Win32_BaseBoard); null when none
    /// does or WMI is unreadable.
    /// </summary>
    public string? ReadProduct()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Product FROM Win32_BaseBoard");
            // Each WMI object is disposed whether or not it supplies the product.
            foreach (System.Management.ManagementBaseObject board in searcher.Get())
            {
                using (board)
                {
                    // Boards whose Product is null, not a string or blank are skipped in favour of
                    // the next board.
                    if (board["Product"] is string product && !string.IsNullOrWhiteSpace(product))
                    {
                        return product.Trim();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException)
        {
            // No WMI namespace access: the board product stays unknown.
        }

        return null;
    }
}

/// <summary>
/// Picks the concrete installation strategy for a proposed update, so the Driver Updates
/// page and the batch flow share one routing instead of duplicating it.
/// </summary>
public sealed class CandidateInstallRouter : ICandidateInstaller
{
    private readonly NvidiaInstallCoordinator _nvidia;
    private readonly WindowsUpdateInstallCoordinator _windowsUpdate;
    private readonly GuidedVendorInstallCoordinator _guided;
    private readonly GuidedInstallSpec _amd;
    private readonly CatalogInstallCoordinator _catalog;
    private readonly WingetInstallCoordinator _winget;
    private readonly Func<UpdateCandidate, DriverEntry?> _entryFor;

    /// <summary>Wires the coordinators and the lookup that resolves a candidate to its driver entry.</summary>
    public CandidateInstallRouter(
        NvidiaInstallCoordinator nvidia,
        WindowsUpdateInstallCoordinator windowsUpdate,
        GuidedVendorInstallCoordinator guided,
        GuidedInstallSpec amd,
        CatalogInstallCoordinator catalog,
        WingetInstallCoordinator winget,
        Func<UpdateCandidate, DriverEntry?> entryFor)
    {
        _nvidia = nvidia ?? throw new ArgumentNullException(nameof(nvidia));
        _windowsUpdate = windowsUpdate ?? throw new ArgumentNullException(nameof(windowsUpdate));
        _guided = guided ?? throw new ArgumentNullException(nameof(guided));
        _amd = amd ?? throw new ArgumentNullException(nameof(amd));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _winget = winget ?? throw new ArgumentNullException(nameof(winget));
        _entryFor = entryFor ?? throw new ArgumentNullException(nameof(entryFor));
    }

    /// <summary>AMD's official chipset source and the current installed package version.</summary>
    public static GuidedInstallSpec AmdSpec(IInstalledSoftwareReader software)
    {
        ArgumentNullException.ThrowIfNull(software);
        return new GuidedInstallSpec(
            AmdChipsetSource.RequiredPublisher,
            AmdChipsetSource.IsOfficialDownloadUrl,
            _ => Task.Run(() => AmdChipsetSource.ReadInstalledVersion(software.Read())));
    }

    /// <summary>Routes a single candidate to its source-specific coordinator.</summary>
    public Task<DriverInstallResult> InstallAsync(
        UpdateCandidate candidate,
        bool proceedWithoutRestorePoint,
        IProgress<DriverInstallProgress>? progress,
        RestorePointOutcome? sharedRestorePoint,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The entry is resolved before routing because the Nvidia case requires it and the Windows
        // Update and catalog cases pass it through, possibly null.
        var entry = _entryFor(candidate);

        switch (candidate.Source)
        {
            // An Nvidia candidate without a driver entry falls through to the refusal below rather
            // than running.
            case CandidateSource.Nvidia when entry is not null:
                return _nvidia.RunAsync(entry, candidate.AvailableVersion, DriverOperationKind.Nvidia, proceedWithoutRestorePoint, progress, cancellationToken, sharedRestorePoint);
            // A Windows Update candidate must carry its offer; without one it is refused.
            case CandidateSource.WindowsUpdate when candidate.WindowsUpdateOffer is { } offer:
                return _windowsUpdate.RunAsync(entry, offer, proceedWithoutRestorePoint, progress, cancellationToken, sharedRestorePoint);
            case CandidateSource.Amd:
                // AMD candidates always go through the guided coordinator with the AMD spec,
                // whether or not a driver entry exists.
                return _guided.RunAsync(candidate, _amd, proceedWithoutRestorePoint, progress, cancellationToken, sharedRestorePoint);
            case CandidateSource.MicrosoftCatalog:
                return _catalog.RunAsync(candidate, entry, proceedWithoutRestorePoint, progress, cancellationToken, sharedRestorePoint);
            case CandidateSource.Winget:
                return _winget.RunAsync(candidate, proceedWithoutRestorePoint, progress, cancellationToken, sharedRestorePoint);
            default:
                // Sources without a coordinator, or lacking their driver entry or offer, are refused.
                return Task.FromResult(new DriverInstallResult(
                    DriverInstallStatus.Refused, "not-found", null,
                    sharedRestorePoint ?? new RestorePointOutcome(RestorePointStatus.NotRequested, null, null), candidate.InstalledVersion, null, null));
        }
    }
}
