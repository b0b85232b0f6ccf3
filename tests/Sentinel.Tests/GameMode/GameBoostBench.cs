using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;

namespace Sentinel.Tests.GameMode;

/// <summary>
/// A Matisse SMU in memory: the PM table holds the PPT/TDC/EDC limits, and a Set message changes
/// the limit it names and echoes its argument.
/// </summary>
internal sealed class SimulatedSmu : IAmdSmuAccessor
{
    public readonly Dictionary<byte, float> Limits = new() { [0x53] = 88, [0x54] = 60, [0x55] = 90 };
    public readonly List<(byte Message, uint Value)> Writes = [];

    public bool TryIdentify(out AmdSmuCpuIdentity? identity, out string? error)
    {
        (identity, error) = (new AmdSmuCpuIdentity(3, AmdSmuCodeNames.ToText(3), 0x2E3E00), null);
        return true;
    }

    public bool TryResolvePmTable(out uint version, out ulong address, out string? error)
    {
        (version, address, error) = (0x00240903, 0, null);
        return true;
    }

    public bool TryUpdatePmTable(out string? error)
    {
        error = null;
        return true;
    }

    public bool TryReadPmTable(int quadWordCount, out ulong[] table, out string? error)
    {
        static ulong Low(float value) => (uint)BitConverter.SingleToInt32Bits(value);
        table = [Low(Limits[0x53]), Low(Limits[0x54]), Low(95), 0, Low(Limits[0x55])];
        error = null;
        return true;
    }

    public bool TrySendCommand(byte message, uint[] args, out uint[] returns, out byte status, out string? error)
    {
        Writes.Add((message, args[0]));
        Limits[message] = args[0] / 1000f;
        (returns, status, error) = ([args[0]], 1, null);
        return true;
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// One GameBoost profile awaiting validation in a temporary store, the simulated SMU behind the
/// AMD provider, and a session engine journaling to the same folder.
/// </summary>
internal sealed class GameBoostBench : IDisposable
{
    public readonly string Directory = System.IO.Directory.CreateTempSubdirectory("sentinel-gameboost-").FullName;
    public readonly SimulatedSmu Smu = new();
    public readonly SentinelProfileService Profiles;
    public readonly PawnIoAmdCpuTuningProvider Provider;
    public readonly GameBoostTuningRecoveryJournal Journal;
    public readonly GameBoostTuningSessionEngine Engine;

    public GameBoostBench(SentinelPerformanceProfile? profile = null)
    {
        var store = new SentinelProfileStore(Path.Combine(Directory, "profiles.json"));
        Assert.True(store.Save([profile ?? Profile]).Success);
        Profiles = new SentinelProfileService(store: store);
        Provider = new PawnIoAmdCpuTuningProvider(Smu);
        Journal = new GameBoostTuningRecoveryJournal(Path.Combine(Directory, "gameboost-recovery.json"));
        Engine = new GameBoostTuningSessionEngine(Profiles, Provider, Journal);
    }

    public static readonly SentinelPerformanceProfile Profile = new("boost", "GameBoost", SentinelProfileType.GameBoost,
        SentinelProfileStatus.RequiresValidation, DateTime.UtcNow, DateTime.UtcNow, "hw", "cap", SentinelProfileStore.CurrentSchemaVersion,
        new SentinelProfileCapabilities(CapabilitySupport.Supported, CapabilitySupport.Supported, CapabilitySupport.Unknown,
            CapabilitySupport.Unknown, CapabilitySupport.Supported, CapabilitySupport.Supported, 1),
        new SentinelProfileRequirements(true, true, true, true), [], null,
        new SentinelProfileTuningDefinition(SentinelTuningStatus.NotValidated));

    public void Dispose() => System.IO.Directory.Delete(Directory, true);

    /// <summary>Sends one request through a handler and returns its response.</summary>
    public static Task<IpcResponse> Send(Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler, string command, object? payload = null)
        => handler(payload is null
            ? new IpcRequest(SentinelIpcProtocol.Version, "r1", command, null)
            : SentinelIpcProtocol.CreateRequest(command, payload, "r1"), default);

    public static JsonElement Payload(IpcResponse response)
    {
        Assert.True(response.Success, response.Error?.Message);
        return response.Payload!.Value;
    }
}
