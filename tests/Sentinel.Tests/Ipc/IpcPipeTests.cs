using System.IO.Pipes;
using Sentinel.Core.Automation;
using Sentinel.Core.Ipc;
using Sentinel.Core.Services;

namespace Sentinel.Tests.Ipc;

public sealed class IpcPipeTests
{
    [Fact]
    public async Task Frames_carry_a_little_endian_length_and_refuse_empty_oversized_or_cut_messages()
    {
        var stream = new MemoryStream();
        IpcRequest request = SentinelIpcProtocol.CreateRequest("health.get-report", new { Days = 7 }, "r1");
        await IpcMessageFraming.WriteAsync(stream, request, default);
        Assert.Equal(stream.Length - 4, BitConverter.ToInt32(stream.GetBuffer(), 0));

        stream.Position = 0;
        IpcRequest read = await IpcMessageFraming.ReadAsync<IpcRequest>(stream, default);
        Assert.Equal(("r1", 7), (read.RequestId, read.Payload!.Value.GetProperty("Days").GetInt32()));

        foreach (int length in new[] { 0, IpcMessageFraming.MaximumMessageBytes + 1 })
            await Assert.ThrowsAsync<IpcProtocolException>(() => IpcMessageFraming.ReadAsync<IpcRequest>(new MemoryStream(BitConverter.GetBytes(length)), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => IpcMessageFraming.ReadAsync<IpcRequest>(new MemoryStream(stream.ToArray()[..^1]), default));
    }

    [Fact]
    public async Task The_automation_client_gets_its_answer_over_a_named_pipe_and_maps_refusal_disconnection_and_silence()
    {
        string pipe = "sentinel-test-" + Guid.NewGuid().ToString("N");
        var client = new SentinelAutomationClient(pipe, TimeSpan.FromSeconds(5));
        var state = new AutomationState(true, AutomationRuleSet.Empty, [], false);

        Task<AutomationState> answered = client.GetStateAsync();
        Assert.Equal("automation.get", await Serve(pipe, request => SentinelIpcProtocol.Success(request.RequestId, state)));
        Assert.True((await answered).ProAllowed);

        Task<AutomationState> refused = client.GetStateAsync();
        await Serve(pipe, request => SentinelIpcProtocol.Failure(request.RequestId, "pro_required", "Licence Pro requise."));
        Assert.Equal("Licence Pro requise.", (await Assert.ThrowsAsync<InvalidOperationException>(() => refused)).Message);

        Task<AutomationState> cut = client.GetStateAsync();
        await Serve(pipe, _ => null);
        Assert.IsAssignableFrom<IOException>((await Assert.ThrowsAsync<AutomationServiceUnavailableException>(() => cut)).InnerException);

        var silent = new SentinelAutomationClient(pipe, TimeSpan.FromMilliseconds(300));
        Assert.IsAssignableFrom<OperationCanceledException>(
            (await Assert.ThrowsAsync<AutomationServiceUnavailableException>(() => silent.GetStateAsync())).InnerException);
    }

    /// <summary>
    /// Accepts one connection, reads one request and writes the answer; a null answer closes the
    /// pipe instead. Returns the command received.
    /// </summary>
    internal static async Task<string> Serve(string pipe, Func<IpcRequest, IpcResponse?> answer)
    {
        await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        IpcRequest request = await IpcMessageFraming.ReadAsync<IpcRequest>(server, default);
        if (answer(request) is { } response)
            await IpcMessageFraming.WriteAsync(server, response, default);
        return request.Command;
    }
}
