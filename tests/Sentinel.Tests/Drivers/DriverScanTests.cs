using System.ComponentModel;
using Sentinel.Core.Drivers;

namespace Sentinel.Tests.Drivers;

public sealed class DriverScanTests
{
    private static readonly DateTime Now = new(2025, 6, 15);

    private static RawDriver Raw(string? deviceClass, string name, string? provider, string version, DateTime? date,
        bool? signed = true, string? hardwareId = null) =>
        new(deviceClass, name, null, provider, version, date, "oem1.inf", signed, null, hardwareId);

    /// <summary>An NVIDIA card, an Intel network adapter and a Realtek audio device.</summary>
    private static DriverInventorySnapshot Machine() => DriverInventory.Build([
        Raw("Display", "NVIDIA GeForce RTX 4070", "NVIDIA", "32.0.15.8100", new(2025, 1, 2), hardwareId: @"PCI\VEN_10DE&DEV_2786&REV_A1"),
        Raw("Net", "Intel(R) Ethernet I219-V", "Intel Corporation", "12.19.1.37", new(2024, 1, 2), hardwareId: @"PCI\VEN_8086&DEV_15BC&REV_00"),
        Raw("Media", "Realtek High Definition Audio", "Realtek", "6.0.9088.1", new(2024, 1, 2), hardwareId: @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897"),
    ], Now);

    [Fact]
    public void The_inventory_groups_copies_leaves_Microsoft_and_nameless_rows_out_and_bands_driver_age()
    {
        var snapshot = DriverInventory.Build([
            Raw("Display", "NVIDIA GeForce RTX 4070", "NVIDIA Corporation", "32.0.15.9444", new(2025, 3, 1), hardwareId: @"PCI\VEN_10DE&DEV_2786"),
            Raw("Display", "NVIDIA GeForce RTX 4070", "NVIDIA Corporation", "32.0.15.9444", new(2025, 3, 1, 13, 0, 0), signed: false),
            Raw("Net", "Realtek PCIe GbE", "Realtek Semiconductor Corp.", "10.1", new(2023, 7, 1)),
            Raw("SoftwareDevice", "Contoso Bluetooth Audio", "Contoso Inc.", "1.0", new(2022, 6, 16)),
            Raw("System", "Old chipset", "AMD", "1.0", new(1601, 1, 1)),
            Raw("System", "PCI bus", "Microsoft", "10.0", new(2006, 6, 21)),
            Raw("Net", "Ghost", null, " ", null),
            Raw("Net", "  ", "Intel", "1.0", null),
        ], Now);

        Assert.Equal((7, 1, 1), (snapshot.TotalDriverCount, snapshot.MicrosoftDriverCount, snapshot.UnidentifiedDriverCount));
        Assert.Equal(
            [(DriverCategory.Graphics, "NVIDIA", DriverAgeBand.Recent, 2), (DriverCategory.Chipset, "AMD", DriverAgeBand.Unknown, 1),
             (DriverCategory.Network, "Realtek", DriverAgeBand.Normal, 1), (DriverCategory.Audio, "Contoso", DriverAgeBand.Old, 1)],
            snapshot.Entries.Select(entry => (entry.Category, entry.Vendor!, entry.AgeBand, entry.DeviceCount)));
        Assert.Equal((false, 35), (snapshot.Entries[0].IsSigned, snapshot.Entries[3].AgeMonths));
        Assert.Equal([DriverAgeBand.Recent, DriverAgeBand.Normal, DriverAgeBand.Normal, DriverAgeBand.Old],
            new int?[] { 12, 13, 24, 25 }.Select(DriverInventory.AgeBand));
    }

    [Fact]
    public void A_package_id_carrying_a_subsystem_still_names_the_device()
    {
        var intel = Machine().Entries.Single(entry => entry.Vendor == "Intel");
        Assert.Equal(CatalogApplicability.Applies, HardwareIdMatch.Assess(intel, [@"PCI\VEN_8086&DEV_15BC&SUBSYS_00008086"], null));
    }

    [Fact]
    public async Task The_scan_gathers_every_source_and_an_offer_outweighs_an_up_to_date_verdict()
    {
        var sources = new Sources();
        var snapshot = Machine();
        string Key(string vendor) => DriverExclusionStore.KeyOf(snapshot.Entries.Single(entry => entry.Vendor == vendor));

        var scan = await Scanner(sources).ScanAsync(snapshot, new HashSet<string>(), default);

        Assert.Equal(
            [("wu:" + Sources.UpdateId, "6.0.9100.1", Key("Realtek")), ("nvidia:591.44", "591.44", Key("NVIDIA")),
             ("catalog:u-new", "12.19.2.45", Key("Intel")), ("winget:Intel.IntelDriverAndSupport", "24.6.2", Key("Intel"))],
            scan.Candidates.Select(candidate => (candidate.Id, candidate.AvailableVersion!, candidate.CoveredEntryKeys.Single())));
        Assert.Equal(("581.00", @"PCI\VEN_8086&DEV_15BC"), (scan.Candidates[1].InstalledVersion, scan.Candidates[2].HardwareId));
        Assert.Equal([SourceStatus.Succeeded, SourceStatus.Succeeded, SourceStatus.NotApplicable, SourceStatus.Succeeded, SourceStatus.Succeeded],
            scan.Reports.Select(report => report.Status));
        // The catalog found Realtek's own version, but Windows Update offers a newer one.
        Assert.Empty(scan.UpToDateEntryKeys);
        Assert.Contains(Key("Realtek"), scan.SearchedEntryKeys);

        var excluded = await Scanner(sources).ScanAsync(snapshot, new HashSet<string> { Key("Intel") }, default);
        Assert.DoesNotContain(excluded.Candidates, candidate => candidate.Source is CandidateSource.MicrosoftCatalog);
    }

    [Fact]
    public async Task A_failing_source_is_reported_without_stopping_the_others()
    {
        var sources = new Sources { Broken = true };

        var scan = await Scanner(sources).ScanAsync(Machine(), new HashSet<string>(), default);

        Assert.Equal(
            [(SourceStatus.NotApplicable, "absent"), (SourceStatus.Cancelled, null), (SourceStatus.NotApplicable, null),
             (SourceStatus.Failed, "catalogue injoignable"), (SourceStatus.Failed, "winget est absent de cette machine.")],
            scan.Reports.Select(report => (report.Status, report.Error)));
        Assert.Empty(scan.Candidates);
    }

    [Fact]
    public async Task Winget_versions_and_installer_codes_are_read_from_its_output()
    {
        var winget = new WingetUpdateSource(new Sources());

        Assert.Equal("24.1.1", await winget.ReadInstalledVersionAsync("Intel.IntelDriverAndSupport", default));
        Assert.Null(await winget.ReadInstalledVersionAsync("Vendor.Missing", default));
        var output = "Démarrage du package...\nInstaller failed with exit code: 3010\n";
        Assert.Equal((3010, true, false), (WingetOutput.InstallerExitCode(output), WingetOutput.MeansRebootRequired(3010), WingetOutput.MeansRebootRequired(0)));
        Assert.Null(WingetOutput.InstallerExitCode("Installation réussie"));
    }

    private static UpdateScanner Scanner(Sources sources) => new(sources, sources,
        new AmdChipsetSource(new HttpClient(), sources), sources, sources, new WingetUpdateSource(sources), () => Now, sources);

    /// <summary>Every source the scanner reads, answering for the machine above; Broken makes each one fail its own way.</summary>
    private sealed class Sources : IDriverUpdateSource, IVendorDriverSource, IBoardReader, IMicrosoftCatalog, IInstalledSoftwareReader,
        IProcessRunner, IInfReader
    {
        public const string UpdateId = "5b1c0f5e-2d0a-4c59-8d57-6c1f4c3b9a10";

        public bool Broken { get; init; }

        public string Vendor => "NVIDIA";

        public DriverUpdateSearchResult Search(CancellationToken cancellationToken) => Broken
            ? new(DriverUpdateSearchStatus.Unavailable, [], "absent", Now)
            : new(DriverUpdateSearchStatus.Succeeded, [new("Realtek - Audio (6.0.9100.1)", "MEDIA", "Realtek", "Realtek", "Realtek Audio",
                @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897", Now, 1024, false, UpdateId)], null, Now);

        public bool Handles(DriverEntry entry) => entry.Vendor == "NVIDIA";

        public Task<VendorLookupResult> LookupAsync(DriverEntry entry, string? version = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(Broken
                ? new VendorLookupResult(VendorLookupStatus.Cancelled, null, null, Now)
                : new VendorLookupResult(VendorLookupStatus.Succeeded, new("NVIDIA", "GeForce Game Ready", "591.44", Now,
                    "https://us.download.nvidia.com/Windows/591.44/591.44-desktop.exe", null, 800_000_000, true, "GeForce RTX 4070"), null, Now));

        public string? ReadProduct() => null;

        public Task<IReadOnlyList<CatalogDriver>> SearchAsync(string hardwareId, CancellationToken cancellationToken) =>
            Broken ? throw new HttpRequestException("catalogue injoignable") : Task.FromResult<IReadOnlyList<CatalogDriver>>(hardwareId switch
            {
                @"PCI\VEN_8086&DEV_15BC" => [new("u-old", "Intel - Net", "12.19.1.20", Now, 1), new("u-new", "Intel - Net", "12.19.2.45", Now, 1)],
                @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897" => [new("u-same", "Realtek - Audio", "6.0.9088.1", Now, 1)],
                _ => [],
            });

        public Task<IReadOnlyList<string>> GetHardwareIdsAsync(string updateId, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<string>>([@"PCI\VEN_8086&DEV_15BC"]);

        public Task<CatalogDownload?> GetDownloadAsync(string updateId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IReadOnlyList<InstalledSoftware> Read() => [];

        public string? ReadInf(string infName) => null;

        /// <summary>winget as it prints: a progress spinner, the table, a summary line.</summary>
        public ProcessOutcome Run(string fileName, string arguments, TimeSpan timeout) => Broken
            ? throw new Win32Exception(2, "winget introuvable")
            : new ProcessOutcome(0, " - \r \\ \rName                     Id                          Version  Available  Source\n"
                + "-----------------------------------------------------------------------------------\n"
                + "Intel Driver & Support   Intel.IntelDriverAndSupport 24.1.1   24.6.2     winget\n"
                + "Some App                 Vendor.App                  1.0      2.0        winget\n"
                + "2 upgrades available.\n", false);
    }
}
