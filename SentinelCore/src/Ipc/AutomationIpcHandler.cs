using System.Text.Json;
using Sentinel.Core.Automation;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Serves SentinelAutomationClient: "automation.get" answers the effective state, "automation.set"
/// takes the whole rule set as the client serializes it and answers the save result (a refusal is
/// carried by the result, as AutomationService gives it).
/// </summary>
public sealed class AutomationIpcHandler : IIpcCommandHandler
{
    private readonly AutomationService _service;

    public AutomationIpcHandler(AutomationService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool CanHandle(string command) => command is "automation.get" or "automation.set";

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(request.Command == "automation.get"
            ? SentinelIpcProtocol.Success(request.RequestId, _service.GetState())
            : SentinelIpcProtocol.Success(request.RequestId, _service.SetRules(request.Payload?.Deserialize<AutomationRuleSet>())));
    }
}
