using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>
/// NVIDIA provider over NVML: power limit (percent of the default limit) and P0 graphics and memory
/// clock offsets, each write confirmed by a read-back. A P0 offset NVML cannot read is left out of
/// the snapshot and cannot be tuned.
/// </summary>
public sealed class NvidiaNvmlCombinedTuningProvider : IGameBoostTuningProvider, IGameBoostTuningDiscoveryProvider, IDisposable
{
    private const int P0 = 0;
    private readonly INvidiaNvmlPowerLimitApi _power;
    private readonly INvidiaNvmlClockOffsetWriteApi _clocks;
    private readonly object _sync = new();

    internal NvidiaNvmlCombinedTuningProvider(string deviceUuid, INvidiaNvmlPowerLimitApi power, INvidiaNvmlClockOffsetWriteApi clocks)
    {
        _power = power ?? throw new ArgumentNullException(nameof(power));
        _clocks = clocks ?? throw new ArgumentNullException(nameof(clocks));
        var state = _power.InitializeDevice(deviceUuid);
        _clocks.InitializeClockDevice(deviceUuid);
        Descriptor = new GameBoostTuningProviderDescriptor(
            "NVIDIA",
            state.Uuid,
            state.Name,
            string.Equals(state.Uuid, deviceUuid, StringComparison.OrdinalIgnoreCase),
            new GameBoostTuningReadCapabilities(
                GameBoostReadCapability.Unknown("MHz"),
                GameBoostReadCapability.Unknown("MHz"),
                GameBoostReadCapability.Unknown("V"),
                new GameBoostReadCapability(GameBoostReadCapabilityStatus.Readable, state.CurrentLimitMilliwatts / 1000d, "W", "nvml:power-limit"),
                GameBoostReadCapability.Unknown("%")));
    }

    public string Name => "NVIDIA / NVML";

    public GameBoostTuningProviderDescriptor Descriptor { get; }

    public GameBoostTuningSupportResult CheckSupport(SentinelValidatedTuning tuning)
    {
        lock (_sync)
        {
            var capture = Capture();
            return capture.Snapshot is not NvidiaNvmlCombinedTuningSnapshot snapshot
                ? new(false, capture.Reason, capture.Error)
                : TryPlan(tuning, snapshot, out _, out var reason)
                    ? new(true, reason)
                    : new(false, reason);
        }
    }

    public GameBoostTuningCaptureResult CaptureCurrentState()
    {
        lock (_sync)
            return Capture();
    }

    public GameBoostTuningApplyResult Apply(SentinelValidatedTuning tuning)
    {
        lock (_sync)
        {
            if (Capture().Snapshot is not NvidiaNvmlCombinedTuningSnapshot snapshot ||
                !TryPlan(tuning, snapshot, out var plan, out var reason))
                return new(GameBoostTuningApplyStatus.Failed, "Tuning NVML refuse avant ecriture.");

            var error = Write(plan);
            return error is null
                ? new(GameBoostTuningApplyStatus.Applied, reason)
                : new(GameBoostTuningApplyStatus.Failed, "Ecriture NVML non confirmee.", error);
        }
    }

    public GameBoostTuningRestoreResult Restore(GameBoostTuningSnapshot snapshot)
    {
        lock (_sync)
        {
            if (snapshot is not NvidiaNvmlCombinedTuningSnapshot nvml ||
                !string.Equals(nvml.DeviceUuid, Descriptor.DeviceId, StringComparison.OrdinalIgnoreCase))
                return new(false, "Snapshot incompatible avec le provider NVIDIA NVML.");

            var controls = NvidiaNvmlRequestedControls.PowerLimit
                | (nvml.GraphicsP0 is null ? 0 : NvidiaNvmlRequestedControls.GraphicsOffset)
                | (nvml.MemoryP0 is null ? 0 : NvidiaNvmlRequestedControls.MemoryOffset);
            var error = Write(new NvidiaNvmlCombinedTuningPlan(
                controls,
                nvml.PowerLimit.CurrentLimitMilliwatts,
                nvml.GraphicsP0?.CurrentOffsetMhz,
                nvml.MemoryP0?.CurrentOffsetMhz));
            return error is null
                ? new(true, "Etat NVIDIA NVML restaure et confirme par relecture.")
                : new(false, "Restauration NVIDIA NVML non confirmee.", error);
        }
    }

    public void Dispose()
    {
        _power.Dispose();
        (_clocks as IDisposable)?.Dispose();
    }

    private GameBoostTuningCaptureResult Capture()
    {
        try
        {
            var state = _power.ReadPowerLimitState();
            var now = DateTime.UtcNow;
            return new(true, new NvidiaNvmlCombinedTuningSnapshot(
                state.Uuid,
                now,
                new NvidiaNvmlPowerLimitSnapshot(state.Uuid, now, state.CurrentLimitMilliwatts, state.DefaultLimitMilliwatts,
                    state.MinimumLimitMilliwatts, state.MaximumLimitMilliwatts),
                ReadOffset(NvidiaNvmlClockOffsetDomain.Graphics)!,
                ReadOffset(NvidiaNvmlClockOffsetDomain.Memory)!), "Etat NVIDIA NVML capture sans ecriture.");
        }
        catch (Exception exception)
        {
            return new(false, null, "Lecture NVML impossible.", exception.GetBaseException().Message);
        }
    }

    private NvidiaNvmlClockOffsetControlSnapshot? ReadOffset(NvidiaNvmlClockOffsetDomain domain)
    {
        if (!_clocks.IsClockOffsetExportAvailable)
            return null;
        var raw = _clocks.GetClockOffsets(domain, P0, NvidiaNvmlClockOffsetProbe.StructureVersion);
        return raw.ReturnCode == NvidiaNvmlClockOffsetProbe.NvmlSuccess
               && raw.MinimumOffsetMhz <= raw.ClockOffsetMhz && raw.ClockOffsetMhz <= raw.MaximumOffsetMhz
            ? new(domain, P0, raw.ClockOffsetMhz, raw.MinimumOffsetMhz, raw.MaximumOffsetMhz)
            : null;
    }

    /// <summary>
    /// Refuses voltage offsets, a control the device cannot read, a value outside NVML's bounds and a
    /// positive offset above the safety ceiling.
    /// </summary>
    private bool TryPlan(SentinelValidatedTuning tuning, NvidiaNvmlCombinedTuningSnapshot snapshot,
        out NvidiaNvmlCombinedTuningPlan plan, out string reason)
    {
        plan = new(NvidiaNvmlRequestedControls.None, null, null, null);
        if (tuning.Gpu?.VoltageOffsetMillivolts is not null)
        {
            reason = "Offset de tension GPU non pris en charge par NVML.";
            return false;
        }

        uint? power = null;
        if (tuning.Power?.PowerLimitPercent is { } percent)
        {
            var milliwatts = Math.Round(snapshot.PowerLimit.DefaultLimitMilliwatts * percent / 100d);
            if (!double.IsFinite(milliwatts) || milliwatts < snapshot.PowerLimit.MinimumLimitMilliwatts ||
                milliwatts > snapshot.PowerLimit.MaximumLimitMilliwatts)
            {
                reason = $"Limite de puissance {percent:0.#} % hors des bornes NVML.";
                return false;
            }

            power = (uint)milliwatts;
        }

        if (!TryOffset(tuning.Gpu?.CoreClockOffsetMhz, snapshot.GraphicsP0, NvidiaNvmlClockOffsetDomain.Graphics, out var graphics, out reason) ||
            !TryOffset(tuning.Gpu?.MemoryClockOffsetMhz, snapshot.MemoryP0, NvidiaNvmlClockOffsetDomain.Memory, out var memory, out reason))
            return false;

        var controls = (power is null ? 0 : NvidiaNvmlRequestedControls.PowerLimit)
            | (graphics is null ? 0 : NvidiaNvmlRequestedControls.GraphicsOffset)
            | (memory is null ? 0 : NvidiaNvmlRequestedControls.MemoryOffset);
        if (controls == NvidiaNvmlRequestedControls.None)
        {
            reason = "Aucune valeur GPU explicite pour NVML.";
            return false;
        }

        plan = new(controls, power, graphics, memory);
        reason = "Tuning NVML dans les bornes du GPU et des plafonds de securite.";
        return true;
    }

    private static bool TryOffset(double? requested, NvidiaNvmlClockOffsetControlSnapshot? current,
        NvidiaNvmlClockOffsetDomain domain, out int? offset, out string reason)
    {
        offset = null;
        reason = string.Empty;
        if (requested is not { } value)
            return true;

        var rounded = Math.Round(value);
        if (current is null || !double.IsFinite(rounded) || rounded < current.MinimumOffsetMhz || rounded > current.MaximumOffsetMhz ||
            rounded > GpuClockOffsetSafetyCeiling.ForDomain(domain))
        {
            reason = $"Offset {domain} de {value:0.#} MHz illisible, hors bornes NVML ou au-dela du plafond de securite.";
            return false;
        }

        offset = (int)rounded;
        return true;
    }

    /// <summary>
    /// Returns null once every planned control reads back the written value, else the first error.
    /// </summary>
    private string? Write(NvidiaNvmlCombinedTuningPlan plan)
    {
        try
        {
            if (plan.Controls.HasFlag(NvidiaNvmlRequestedControls.PowerLimit) && plan.PowerLimitMilliwatts is { } power)
            {
                _power.SetPowerLimit(power);
                if (_power.ReadPowerLimitState().CurrentLimitMilliwatts != power)
                    return "Relecture de la limite de puissance differente de la valeur ecrite.";
            }

            foreach (var (control, domain, offset) in new[]
            {
                (NvidiaNvmlRequestedControls.GraphicsOffset, NvidiaNvmlClockOffsetDomain.Graphics, plan.GraphicsOffsetMhz),
                (NvidiaNvmlRequestedControls.MemoryOffset, NvidiaNvmlClockOffsetDomain.Memory, plan.MemoryOffsetMhz)
            })
            {
                if (!plan.Controls.HasFlag(control) || offset is not { } mhz)
                    continue;
                var code = _clocks.SetClockOffsets(domain, P0, mhz, NvidiaNvmlClockOffsetProbe.StructureVersion);
                if (code != NvidiaNvmlClockOffsetProbe.NvmlSuccess || ReadOffset(domain)?.CurrentOffsetMhz != mhz)
                    return $"Offset {domain} non confirme (code NVML {code}).";
            }

            return null;
        }
        catch (Exception exception)
        {
            return exception.GetBaseException().Message;
        }
    }
}

/// <summary>
/// One candidate per GPU that NVML lists, with priority 200 so that a GPU NVML can write to is
/// preferred over the read-only LibreHardwareMonitor provider (100). Without NVML the discovery
/// throws, and the selection goes on with the other factories' candidates.
/// </summary>
public sealed class NvidiaNvmlCombinedTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA / NVML";

    public IReadOnlyList<GameBoostTuningProviderCandidate> DiscoverCandidates() => WindowsNvidiaNvmlPowerLimitApi.Discover()
        .Where(device => !string.IsNullOrWhiteSpace(device.Uuid))
        .GroupBy(device => device.Uuid, StringComparer.OrdinalIgnoreCase).Select(group => group.First())
        .OrderBy(device => device.Uuid, StringComparer.OrdinalIgnoreCase)
        .Select(device => new GameBoostTuningProviderCandidate(device.Uuid, 200, () => Create(device.Uuid)))
        .ToArray();

    /// <summary>One NVML instance serves the power limit and the clock offsets; the provider disposes it.</summary>
    private static IGameBoostTuningProvider Create(string deviceUuid)
    {
        var api = new WindowsNvidiaNvmlPowerLimitApi();
        try
        {
            return new NvidiaNvmlCombinedTuningProvider(deviceUuid, api, api);
        }
        catch
        {
            api.Dispose();
            throw;
        }
    }
}
