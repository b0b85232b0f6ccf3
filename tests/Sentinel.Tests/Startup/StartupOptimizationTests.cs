using Sentinel.Core.Startup;
using static Sentinel.Core.Startup.StartupItemScope;
using static Sentinel.Core.Startup.StartupItemSource;
using static Sentinel.Core.Startup.StartupOptimizationCategory;
using Reason = Sentinel.Core.Startup.StartupOptimizationReasons;

namespace Sentinel.Tests.Startup;

public sealed class StartupOptimizationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-startup-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static StartupItem Item(string name, StartupImpactLevel impact = StartupImpactLevel.High, StartupItemScope scope = CurrentUser,
        StartupItemSource source = RegistryRun, bool? exists = true, bool? enabled = true) =>
        new(name, name, name + ".exe", "/opt/" + name + ".exe", exists, null, scope, source, "Run", enabled, impact);

    [Fact]
    public void The_scan_lists_logon_tasks_and_automatic_services_and_keeps_going_past_what_it_cannot_read()
    {
        var app = Path.Combine(_dir, "Discord Update.exe");
        File.WriteAllText(app, string.Empty);
        var sources = new Sources(app);

        var scan = new StartupMonitor(includeTasksAndServices: true, sources, sources).ReadSnapshot();

        Assert.Equal(
            [("Contoso VPN", AllUsers, StartupItemSource.Service, true, (bool?)null, "Service: ContosoVpn (delayed)"),
             ("Discord Update", CurrentUser, ScheduledTask, false, true, @"Task Scheduler: \Discord Update"),
             ("Nightly Backup", AllUsers, ScheduledTask, true, null, @"Task Scheduler: \Nightly Backup")],
            scan.Items.Select(item => (item.Name, item.Scope, item.Source, item.RequiresAdministrator, item.ExecutableExists, item.Location)));
        Assert.Equal($"\"{app}\" --silent", scan.Items[1].Command);
        // No registry here: each hive and view is reported, the other sources are still read.
        Assert.Contains(scan.Errors, error => error.Location == "CurrentUser/Registry64");
    }

    [Fact]
    public void A_running_entry_without_a_log_line_is_measured_from_its_process()
    {
        var sources = new Sources(Environment.ProcessPath!);

        var scan = new StartupMonitor(includeTasksAndServices: true, sources, sources).ReadSnapshot();

        StartupItem running = scan.Items.Single(item => item.Name == "Discord Update");
        Assert.True(running.ImpactCpuMilliseconds > 0);
        Assert.Equal(StartupImpactPolicy.Classify(running.ImpactCpuMilliseconds!.Value, running.ImpactDiskBytes!.Value), running.ImpactLevel);
        Assert.Equal(StartupImpactLevel.Unknown, scan.Items.Single(item => item.Name == "Nightly Backup").ImpactLevel);
    }

    [Fact]
    public void Optional_heavy_apps_are_recommended_and_machine_entries_are_offered_through_the_service()
    {
        StartupItem[] items =
        [
            Item("Discord"), Item("Adobe Updater", StartupImpactLevel.Medium), Item("OneDrive"), Item("Contoso Agent", scope: AllUsers),
            Item("Contoso Once", scope: AllUsers, source: RegistryRunOnce), Item("Ghost", exists: false),
            Item("Contoso Svc", scope: AllUsers, source: StartupItemSource.Service), Item("Mystery", StartupImpactLevel.Unknown), Item("Spotify", enabled: false),
        ];
        var service = new StartupOptimizationService();

        Assert.Equal(
            [("Discord", Recommended, Reason.OptionalImpact), ("Adobe Updater", Recommended, Reason.OptionalMedium),
             ("Contoso Agent", Review, Reason.AllUsers), ("Contoso Once", Review, Reason.AllUsers), ("Contoso Svc", Review, Reason.Service),
             ("Mystery", Review, Reason.ImpactUnknown), ("Ghost", Protected, Reason.MissingPath), ("OneDrive", Protected, Reason.FileSync)],
            service.Analyze(items).Select(assessment => (assessment.Item.Name, assessment.Category, assessment.ReasonKey!)));
        Assert.Equal(
            [("Discord", false, true), ("Adobe Updater", false, true), ("Contoso Agent", true, false), ("Mystery", false, false)],
            service.GetDisableOptions(items).Select(option => (option.Item.Name, option.ViaService, option.PreSelected)));
    }

    [Fact]
    public void Protected_items_are_never_handed_to_the_service()
    {
        Assert.Equal(
            [StartupAdminPolicy.RefusalProtected, null, StartupAdminPolicy.RefusalNotMachine, StartupAdminPolicy.RefusalService, null],
            new[]
            {
                Item("NVIDIA Container", scope: AllUsers), Item("Contoso Agent", scope: AllUsers), Item("Discord"),
                Item("Contoso Svc", scope: AllUsers, source: StartupItemSource.Service), Item("Backup", source: ScheduledTask),
            }.Select(StartupAdminPolicy.ServiceRefusal));
    }

    /// <summary>Three tasks (one neither at logon nor at boot) and one automatic service.</summary>
    private sealed class Sources(string app) : IScheduledTaskSource, IAutoServiceSource
    {
        public IReadOnlyList<ScheduledTaskInfo> ReadAll() =>
        [
            new(@"\Discord Update", "Discord Update", true, app, "--silent", Environment.UserName, false, true, false),
            new(@"\Nightly Backup", "Nightly Backup", true, @"C:\Tools\backup.exe", null, "SYSTEM", true, false, true),
            new(@"\Weekly Report", "Weekly Report", true, @"C:\Tools\report.exe", null, "SYSTEM", false, false, false),
        ];

        IReadOnlyList<AutoServiceInfo> IAutoServiceSource.ReadAll() => [new("ContosoVpn", "Contoso VPN", @"""C:\Program Files\Contoso\vpn.exe""", true)];

        public bool Exists(string taskPath) => true;

        public bool TrySetEnabled(string taskPath, bool enabled, out string error) => throw new NotSupportedException();
    }
}
