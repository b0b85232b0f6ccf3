/*
 * Routes the three gpu-load-probe commands to a load generator and answers each one with a status
 * snapshot. Start reads the workload kind from the payload and starts the generator, while status
 * and stop report its running flag and reason, stop doing so after stopping it. Every reply is
 * built by BuildStatus, which takes the newest one-minute monitoring sample, passes that GPU load
 * to the generator, then copies the generator's diagnostics into the record.
 */
using System.Text.Json;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Gère les commandes "gpu-load-probe.*" pour démarrer, interroger et arrêter une charge GPU.
/// </summary>
public sealed class GpuLoadGeneratorProbeIpcHandler : IIpcCommandHandler
{
    private readonly IGpuLoadGenerator _generator;
    private readonly ISentinelRuntimeController _runtime;

    public GpuLoadGeneratorProbeIpcHandler(IGpuLoadGenerator generator, ISentinelRuntimeController runtime)
    {
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    /// <summary>
    /// Keep this list in step with the switch in HandleAsync, whose default arm answers with an
    /// unknown-command failure.
    /// </summary>
    public bool CanHandle(string command) => command is "gpu-load-probe.start" or "gpu-load-probe.status" or "gpu-load-probe.stop";
    public bool RequiresNoActiveGame(string command) => false;

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only once, before dispatch, because the work is synchronous and
        // its results are wrapped with Task.FromResult.
        cancellationToken.ThrowIfCancellationRequested();

        return request.Command switch
        {
            "gpu-load-probe.start" => Task.FromResult(Start(request)),
            "gpu-load-probe.status" => Task.FromResult(Status(request)),
            "gpu-load-probe.stop" => Task.FromResult(Stop(request)),
            _ => Task.FromResult(SentinelIpcProtocol.Failure(request.RequestId, "unknown_gpu_load_probe_command", $"Commande de probe de charge GPU inconnue : '{request.Command}'.")),
        };
    }

    private IpcResponse Start(IpcRequest request)
    {
        var workload = ReadWorkload(request);
        // A failed start still returns a Success envelope, and the outcome travels in the status's
        // Success flag and the reason from the out parameter.
        var success = _generator.Start(workload, out var reason);
        return SentinelIpcProtocol.Success(request.RequestId, BuildStatus(success, reason));
    }

    private IpcResponse Status(IpcRequest request)
    {
        return SentinelIpcProtocol.Success(request.RequestId, BuildStatus(_generator.IsRunning, _generator.StatusReason));
    }

    private IpcResponse Stop(IpcRequest request)
    {
        _generator.Stop();
        return SentinelIpcProtocol.Success(request.RequestId, BuildStatus(_generator.IsRunning, _generator.StatusReason));
    }

    private GpuLoadGeneratorProbeStatus BuildStatus(bool success, string? reason)
    {
        var latestGpuLoad = default(double?);
        var latestGpuTimestamp = default(DateTime?);
        try
        {
            // Any exception here is swallowed, so the load and timestamp stay null and the status
            // still answers.
            var samples = _runtime.GetMonitoringSamples(Monitoring.MonitoringWindow.OneMinute);
            if (samples.Count > 0)
            {
                latestGpuLoad = samples[^1].GpuLoadPercent;
                // Normalises to UTC: Local values are converted, and Unspecified values are taken
                // as UTC and relabelled without shifting.
                latestGpuTimestamp = samples[^1].Timestamp.Kind switch
                {
                    DateTimeKind.Utc => samples[^1].Timestamp,
                    DateTimeKind.Local => samples[^1].Timestamp.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(samples[^1].Timestamp, DateTimeKind.Utc),
                };
            }
        }
        catch
        {
            // Status IPC ne doit pas dependre du monitoring.
        }

        // Called even with nulls, when there is no sample or monitoring failed, and before
        // GetDiagnostics is read.
        _generator.ReportObservedLoad(latestGpuLoad, latestGpuTimestamp);
        var diagnostics = _generator.GetDiagnostics();
        // Ids use four hex digits and HResult eight with a 0x prefix, so 255 gives "00FF" and
        // "0x000000FF".
        return new GpuLoadGeneratorProbeStatus(
            success,
            reason,
            _generator.IsAvailable,
            _generator.IsRunning,
            _generator.IsActive,
            latestGpuLoad,
            diagnostics.Stage,
            diagnostics.AdapterDescription,
            diagnostics.VendorId?.ToString("X4"),
            diagnostics.DeviceId?.ToString("X4"),
            diagnostics.IsSoftwareAdapter,
            diagnostics.FeatureLevel,
            diagnostics.HResult is { } hresult ? "0x" + hresult.ToString("X8") : null,
            diagnostics.ExceptionType,
            diagnostics.ExceptionMessage,
            diagnostics.Reason);
    }

    /// <summary>
    /// A payload of {"workload":" Memory "} is trimmed and lowercased to Memory, while a missing
    /// payload, a non-string value or an unknown name falls back to Core.
    /// </summary>
    private static GpuLoadWorkloadKind ReadWorkload(IpcRequest request)
    {
        if (request.Payload is { ValueKind: JsonValueKind.Object } payload &&
            payload.TryGetProperty("workload", out var workloadElement) &&
            workloadElement.ValueKind == JsonValueKind.String)
        {
            return workloadElement.GetString()?.Trim().ToLowerInvariant() switch
            {
                "memory" => GpuLoadWorkloadKind.Memory,
                "mixed" => GpuLoadWorkloadKind.Mixed,
                _ => GpuLoadWorkloadKind.Core,
            };
        }

        return GpuLoadWorkloadKind.Core;
    }
}
