using Sentinel.Core.Drivers;
using Sentinel.Core.Ipc;
using Sentinel.Core.Services;
using Sentinel.Tests.Ipc;

namespace Sentinel.Tests.Drivers;

public sealed class DriverAdminIpcTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-drivers-").FullName;
    private readonly string _pipe = "sentinel-test-" + Guid.NewGuid().ToString("N");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task The_five_driver_commands_reach_the_service_through_the_pipe_and_its_rules_answer()
    {
        var machine = new Machine();
        using var service = new DriverAdminService(machine, machine, machine, machine, () => false, _dir, catalogInstall: machine);
        var handler = new DriverAdminIpcHandler(service);
        var client = new SentinelDriverAdminClient(_pipe, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        async Task<T> Ask<T>(Task<T> call)
        {
            await IpcPipeTests.Serve(_pipe, request => handler.HandleAsync(request, default).GetAwaiter().GetResult());
            return await call;
        }
        async Task<WindowsUpdateJobState> Finished(string? jobId)
        {
            WindowsUpdateJobState? state;
            while ((state = await Ask(client.GetStatusAsync(jobId!, default))) is not { Finished: true }) await Task.Delay(20);
            return state;
        }

        Assert.Equal(new RestorePointOutcome(RestorePointStatus.Created, "Sentinel - avant pilote X"),
            await Ask(client.CreateAsync("Sentinel - avant pilote X", default)));
        Assert.Equal(new RestorePointOutcome(RestorePointStatus.NotCreated, null, "invalid-request"),
            await Ask(client.CreateAsync("avant pilote X", default)));

        var update = Guid.NewGuid().ToString();
        var windowsUpdate = await Finished((await Ask(client.StartAsync(new Identifier<string>(update), default))).JobId);
        Assert.Equal((true, true, 100), (windowsUpdate.Succeeded, windowsUpdate.RebootRequired, windowsUpdate.Percent));
        var catalog = await Finished((await Ask(client.StartCatalogAsync(update, @"PCI\VEN_10DE&DEV_2786", default))).JobId);
        Assert.Equal((false, "hash-mismatch"), (catalog.Succeeded, catalog.ErrorCode));
        Assert.Equal((null, "invalid_payload"), await Ask(client.StartAsync(new Identifier<string>(new string('x', 65)), default)));

        Assert.Equal((true, "reboot-required"), await Ask(client.RemovePackageAsync("oem42.inf", "nv.inf", "2.0", default)));
        // The older package is now the last of its name: removing it would leave the device without a driver.
        Assert.Equal((false, "no-fallback"), await Ask(client.RemovePackageAsync("oem7.inf", "nv.inf", "1.0", default)));
        Assert.Equal(["wu " + update, $@"catalog {update} PCI\VEN_10DE&DEV_2786", "/delete-driver oem42.inf /uninstall /force"], machine.Calls);

        var silent = new SentinelDriverAdminClient(_pipe, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));
        Assert.Equal(new RestorePointOutcome(RestorePointStatus.Unavailable, null, "service-unavailable"),
            await silent.CreateAsync("Sentinel - avant pilote X", default));
    }

    /// <summary>The machine side of the service: restore points, both install routes, pnputil and the driver store.</summary>
    private sealed class Machine : IRestorePointApi, IWindowsUpdateInstallApi, ICatalogInstallApi, IProcessRunner, IDriverStoreReader
    {
        private readonly List<DriverPackage> _packages =
            [new("oem42.inf", "nv.inf", "NVIDIA", "Display", null, "2.0"), new("oem7.inf", "nv.inf", "NVIDIA", "Display", null, "1.0")];

        public List<string> Calls { get; } = [];

        public RestorePointOutcome Create(string description) => new(RestorePointStatus.Created, description);

        public WindowsUpdateInstallOutcome Install(IReadOnlyList<string> updateIds, Action<string, int> progress, CancellationToken cancellationToken)
        {
            Calls.Add("wu " + string.Join(",", updateIds));
            return new WindowsUpdateInstallOutcome(true, true, null);
        }

        public CatalogInstallOutcome Install(string updateId, string hardwareId, Action<string, int> progress, CancellationToken cancellationToken)
        {
            Calls.Add($"catalog {updateId} {hardwareId}");
            return new CatalogInstallOutcome(false, false, "hash-mismatch");
        }

        public ProcessOutcome Run(string fileName, string arguments, TimeSpan timeout)
        {
            Calls.Add(arguments);
            _packages.RemoveAll(package => arguments.Contains(package.PublishedName));
            return new ProcessOutcome(3010, string.Empty, false);
        }

        public IReadOnlyList<DriverPackage> ReadPackages() => _packages.ToArray();
    }
}
