using System.IO.Pipes;
using System.Text.Json;
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Services;
using Sentinel.Tests.History;

namespace Sentinel.Tests.Ipc;

/// <summary>The Service's pipe server on a pipe of its own, asked through the Core clients.</summary>
public sealed class IpcServerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-ipc").FullName;
    private readonly string _pipe = "sentinel-test-" + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _stop = new();

    public void Dispose()
    {
        _stop.Cancel();
        Directory.Delete(_dir, recursive: true);
    }

    private SentinelIpcServer Serve(bool gameActive, params IIpcCommandHandler[] handlers)
    {
        var server = new SentinelIpcServer(handlers, () => gameActive, _pipe);
        _ = server.RunAsync(_stop.Token);
        return server;
    }

    private Task<IpcResponse> Send(IpcRequest request) => new SentinelIpcClient(_pipe).SendAsync(request, TimeSpan.FromSeconds(5), default);

    private sealed class Handler(string command, Func<IpcRequest, IpcResponse> answer, bool noGame = false) : IIpcCommandHandler
    {
        public bool CanHandle(string candidate) => candidate == command;
        public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken) => Task.FromResult(answer(request));
        public bool RequiresNoActiveGame(string candidate) => noGame;
    }

    [Fact]
    public async Task The_server_answers_each_request_from_its_handler_and_refuses_what_none_serves_until_cancelled()
    {
        var faults = new List<Exception>();
        var server = new SentinelIpcServer([
            new Handler("echo", request => SentinelIpcProtocol.Success(request.RequestId, request.Payload)),
            new Handler("fail", _ => throw new IOException("disque plein")),
            new Handler("lab.start", request => SentinelIpcProtocol.Success(request.RequestId, 1), noGame: true)], () => true, _pipe);
        server.TransportError += (_, e) => faults.Add(e.Exception);
        Task running = server.RunAsync(_stop.Token);

        IpcResponse[] answers = await Task.WhenAll(new[] { 1, 2 }.Select(n => Send(SentinelIpcProtocol.CreateRequest("echo", new { n }))));
        Assert.Equal([1, 2], answers.Select(answer => answer.Payload!.Value.GetProperty("n").GetInt32()));
        Assert.Equal("unknown_command", (await Send(SentinelIpcProtocol.CreateRequest("system.reboot", new { }))).Error!.Code);
        Assert.Equal(("command_failed", "disque plein"), ((await Send(SentinelIpcProtocol.CreateRequest("fail", new { }))).Error is { } e ? (e.Code, e.Message) : default));
        Assert.Equal("game_active", (await Send(SentinelIpcProtocol.CreateRequest("lab.start", new { }))).Error!.Code);
        Assert.Equal("unsupported_protocol_version", (await Send(new IpcRequest("2", "r1", "echo", null))).Error!.Code);

        // A peer that leaves before sending is reported, and the server goes on.
        await using (var peer = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
            await peer.ConnectAsync(5000);
        Assert.True((await Send(SentinelIpcProtocol.CreateRequest("echo", new { n = 3 }))).Success);
        Assert.IsType<EndOfStreamException>(Assert.Single(faults));

        _stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }

    [Fact]
    public async Task Automation_answers_its_client_with_the_state_and_keeps_new_rules_behind_the_licence()
    {
        var gate = new SentinelServiceLicenseGate(Path.Combine(_dir, "license.json"), () => "SEN1-TEST");
        var service = new AutomationService(new AutomationRuleStore(Path.Combine(_dir, "rules.json")), () => gate.GetCurrent().HasProAccess(DateTimeOffset.UtcNow),
            () => null, _ => false, () => false, (_, _) => false);
        Serve(false, new AutomationIpcHandler(service));
        var client = new SentinelAutomationClient(_pipe, TimeSpan.FromSeconds(5));
        var rule = new AutomationRule(Guid.NewGuid(), "CPU chaud", true,
            [new AutomationCondition(AutomationConditionKind.Metric, AutomationMetric.CpuTemperature, AutomationComparison.Above, 80)],
            [new AutomationAction(AutomationActionKind.SendAlert, Message: "CPU à 80 °C")]);

        AutomationState state = await client.GetStateAsync();
        Assert.Equal((false, 0), (state.ProAllowed, state.Rules.Rules.Count));
        AutomationSetResult refused = await client.SetAsync(new AutomationRuleSet([rule]));
        Assert.Equal((false, "pro_required"), (refused.Ok, refused.ErrorCode));
        Assert.True((await client.SetAsync(AutomationRuleSet.Empty)).Ok);
    }

    [Fact]
    public async Task The_crash_journal_is_read_rescanned_and_emptied_through_its_client()
    {
        DateTime restart = DateTime.UtcNow.AddDays(-1);
        var evidence = new WindowsCrashEvidence([new(restart, 1, 0, false), new(restart.AddHours(-5), 2, 0, false)],
            [new(restart.AddSeconds(30), 0x116, "0x1", @"C:\Windows\Minidump\a.dmp")], [], []);
        var service = new CrashJournalService(new Events(evidence), (_, _) => [], () => [], new CrashJournalStore(Path.Combine(_dir, "journal.json")));
        Serve(false, new CrashJournalIpcHandler(service));
        var client = new SentinelCrashJournalClient(_pipe, null, null);

        Assert.Empty((await client.GetAsync()).Records);
        CrashJournalIpcResult scanned = await client.GetAsync(rescan: true);
        Assert.Equal((2, 2), (scanned.NewRecords, scanned.Records.Count));
        Assert.Single((await client.DeleteAsync(scanned.Records[0].Id)).Records);
        Assert.Empty((await client.ClearAsync()).Records);
        Assert.Equal("invalid_payload", (await Send(SentinelIpcProtocol.CreateRequest("crashes.delete", new { Id = 3 }))).Error!.Code);
    }

    private sealed class Events(WindowsCrashEvidence evidence) : IWindowsCrashEventSource
    {
        public WindowsCrashEvidence Read(DateTime sinceUtc, DateTime untilUtc) => evidence;
    }

    [Fact]
    public async Task The_health_report_answers_the_free_week_without_a_pro_licence()
    {
        DateTime now = DateTime.UtcNow;
        string database = Samples.Database(_dir, Enumerable.Range(1, 60).Select(minute => Samples.At(now.AddDays(-1).AddMinutes(minute), 70)));
        var gate = new SentinelServiceLicenseGate(Path.Combine(_dir, "license.json"), () => "SEN1-TEST");
        var service = new HealthReportService(() => new SqliteHealthSampleReader(database), () => [],
            () => gate.GetCurrent().HasProAccess(DateTimeOffset.UtcNow));
        Serve(false, new HealthReportIpcHandler(service));
        var client = new SentinelHealthReportClient(_pipe, TimeSpan.FromSeconds(5));

        HealthReportResponse ready = await client.GetAsync(30);
        for (int i = 0; !ready.Ready && i < 100; i++, ready = await client.GetAsync(30)) await Task.Delay(50);
        Assert.Equal((7, true, 60), (ready.Report!.Days, ready.Report.Restricted, ready.Report.Current.Samples));
        Assert.Equal("invalid_payload", (await Send(SentinelIpcProtocol.CreateRequest("health.get-report", new { Days = "30" }))).Error!.Code);
    }
}
